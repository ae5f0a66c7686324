using talratec.rdaa.process;

namespace talratec.rdaa.led
{
    /// <summary>
    /// Интерфейс работы с led индикатором
    /// </summary>
    public interface ILEDIndicator : IProcess
    {
        /// <summary>
        /// LEDIndicator writes the state to the driver as its numeric byte value.
        /// </summary>
        void Set(States state);
    }
}
