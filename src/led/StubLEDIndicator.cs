/*
 * Set only writes a fixed log line and ignores the requested state.
 */
using talratec.rdaa.process;

namespace talratec.rdaa.led
{
    public class StubLEDIndicator : StubProcess, ILEDIndicator
    {
        public void Set(States state)
        {
            logger.Log("StubLEDIndicator: Write()");
        }
    }
}
