/*
 * Runs the external LED driver program through ProcessWrapper and controls it by writing text to
 * its standard input. Set sends the state's byte value as a decimal line, so SLOW is written as
 * "204", and PULSE1, which shares 128 with UPMIN, is written the same way. Stop kills the driver
 * outright, and the driver's output and error lines are ignored.
 */
using talratec.rdaa.process;

namespace talratec.rdaa.led
{
    /// <summary>
    /// Обёртка для дeмона, управляющего LED 
    /// </summary>
    public class LEDIndicator : ProcessWrapper, ILEDIndicator
    {
        private States m_CurrentState;
        private bool m_StopSignaled;

        public LEDIndicator(States initState): base("/var/rdos/rdvi-software/shared/RDA_LED_Driver",string.Empty,".")
        {
            m_CurrentState = initState;
            m_StopSignaled = false;
        }
        
        /// <summary>
        /// Установить состояние LED индикатора
        /// </summary>
        /// <param name="state"></param>
        public void Set(States state)
        {
            WriteLine(string.Format("{0}",(byte)state));
        }
        public override void Stop()
        {
            Kill();
        }
        protected override void OnErrorLine(string line)
        {
        }
        protected override void OnOutputLine(string line)
        {
        }
        protected override void OnExit()
        {
            logger.Log("LEDIndicator: exited");
        }
    }
}
