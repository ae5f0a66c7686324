/*
 * Implements IStmDriverListener with empty handlers, so every event sent to it, whether a dial,
 * drop, pickup, open or a version or configuration report, is discarded without any effect. The
 * two list properties are plain storage with no initial value, so they read null until something
 * sets them.
 */
namespace talratec.rdaa.stm
{
    public class STMDriverListenerNull : IStmDriverListener
    {
        public string VirtualNumbers { get; set; }

        public string BlackListedNumbers { get; set; }

        public void OnRdbaRefreshToken()
        {
        }

        public void onSendVersionInfo()
        {
        }

        public void OnSetShieldId(string shieldId)
        {
        }

        public void OnSetRdviVersion(string rdviVersion)
        {
        }

        public void OnSTMDriverModuleShieldVersion(string version)
        {
        }

        public void OnSPIModuleVersion(string major, string minor)
        {
        }

        public void OnGPIOModuleVersion(string major, string minor)
        {
        }

        public void OnSTMDriverModuleFirmwareVersion(string versionString)
        {
        }

        public void OnConfigReportFromSPI(string version, string type)
        {
        }

        public void OnDrop()
        {
        }

        public void OnDial(string dialed, string intercomIndex = "")
        {
        }

        public void OnPickup()
        {
        }

        public void OnOpenDetected()
        {
        }

        public void OnOpen()
        {
        }
    }
}
