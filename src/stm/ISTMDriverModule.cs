using talratec.rdaa.process;

namespace talratec.rdaa.stm
{
    /// <summary>
    /// Commands to the STM driver process, one line per command, addressed by shield.
    /// </summary>
    public interface ISTMDriverModule : IProcess
    {
        /// <summary>
        /// "*" until the driver has reported its version.
        /// </summary>
        string GetDriverVersion();
        void SendDialplan(int address);
        void Intercom(int address, string type);
        void Pickup(int address);
        void Drop(int address);
        void Open(int address);
        void OpenRel(int address, int relay);
        void AlarmModeOn(int address);
        void Message(string text, int address);
    }
}
