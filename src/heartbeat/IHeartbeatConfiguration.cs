/*
 * Settings HeartbeatModule reads on each pass: HeartBeatPeriod in seconds, and the rest go into
 * the heartbeat text.
 */
namespace talratec.rdaa.heartbeat
{
    public interface IHeartbeatConfiguration
    {
        string AdapterUID { get; }
        double HeartBeatPeriod { get; }
        string HeartBeatSTMDriverVersion { get; }
        string RDVIVersion { get; }
        string IntercomType { get; }
    }
}
