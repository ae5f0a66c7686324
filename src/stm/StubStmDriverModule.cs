/*
 * Stands in for the STM driver: each method only writes a log line with its name and arguments and
 * does nothing else. Start logs and then calls the local OnOutputLine, which is empty. OpenRel
 * logs the address but not the relay number, and RegisterStmDriverListener keeps no reference to
 * the listener.
 */
using talratec.rdaa;
using talratec.rdaa.process;

namespace talratec.rdaa.stm
{
    public class StubStmDriverModule : StubProcess
    {
        public override void Start()
        {
            logger.Log("StubStmDriverModule: Start()");
            OnOutputLine("");
        }

        /// <summary>
        /// Declared in this class rather than as an override, so this empty version is the one
        /// Start calls.
        /// </summary>
        protected void OnOutputLine(string line)
        {
        }

        public void AlarmModeOff(int address)
        {
            logger.Log("StubStmDriverModule: AlarmModeOff(" + address + ")");
        }

        public void AlarmModeOn(int address)
        {
            logger.Log("StubStmDriverModule: AlarmModeOn(" + address + ")");
        }

        public void Drop(int address)
        {
            logger.Log("StubStmDriverModule: Drop(" + address + ")");
        }

        public void Open(int address)
        {
            logger.Log("StubStmDriverModule: Open(" + address + ")");
        }

        public void OpenRel(int address, int relNumber)
        {
            logger.Log("StubStmDriverModule: OpenRel(" + address + ")");
        }

        public void Pickup(int address)
        {
            logger.Log("StubStmDriverModule: Pickup(" + address + ")");
        }

        public void RegisterStmDriverListener(int shieldAddress, IStmDriverListener stmDriverListener)
        {
            logger.Log("StubStmDriverModule: RegisterStmDriverListener(" + shieldAddress + ")");
        }

        public void Reset(int address)
        {
            logger.Log("StubStmDriverModule: Reset(" + address + ")");
        }

        public void SetIntercomProperties(int address, string intercom, int waitTime, int flags)
        {
            // Arguments appear in call order; for example, 5, "A", 30 and 1 are logged as
            // SetIntercomProperties(5, A, 30, 1).
            string line = $"SetIntercomProperties({address}, {intercom}, {waitTime}, {flags})";
            logger.Log("StubStmDriverModule: " + line);
        }
    }
}
