namespace talratec.rdaa.log
{
    /// <summary>
    /// RDAPlusLogger reads AdapterUID, RDVIVersion, ShieldVersion, ShieldRevision and IntercomType
    /// on every log line, and IsShieldMulti for heartbeats. Values should therefore be current
    /// whenever they are read.
    /// </summary>
    public interface ILoggerShieldInfo
    {
        /// <summary>
        /// ChipID
        /// </summary>
        string ChipID { get; }
        /// <summary>
        /// ADAPTER ID
        /// </summary>
        string AdapterUID { get; }
        /// <summary>
        /// SHIELD VERSION
        /// </summary>
        string ShieldVersion { get; }
        /// <summary>
        /// SHIELD REVISION
        /// </summary>
        string ShieldRevision { get; }
        /// <summary>
        /// RDVI VERSION
        /// </summary>
        string RDVIVersion { get; }

        /// <summary>
        /// INTERCOM TYPE
        /// </summary>
        string IntercomType { get; }
        /// <summary>
        /// 3x or 4x
        /// </summary>
        bool IsShield3x { get; }
        /// <summary>
        /// multishield or not 
        /// </summary>
        bool IsShieldMulti { get; }
    }
}
