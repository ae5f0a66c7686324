namespace talratec.rdaa.led
{
    /// <summary>
    /// Возможные состояния led индикатора
    /// </summary>
    public enum States : byte
    {
        NONE = 0,
        UPMIN = 128,
        SLOW = 204,
        FAST = 170,
        FULL = 255,
        /// <summary>
        /// PULSE1 and UPMIN share 128, so they are the same value and ToString may give either
        /// name.
        /// </summary>
        PULSE1 = 128,
        PULSE2 = 160,
        PULSE3 = 168
    }
}
