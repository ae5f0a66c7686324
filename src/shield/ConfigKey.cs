/*
 * Holds the string keys for the shield settings, covering intercom type, base levels, privileged
 * mode, firmware update, PTT behaviour, STM driver timing and flags, and heartbeat period.
 */
namespace talratec.rdaa.shield
{
    internal static class ConfigKey
    {
        /// <summary>
        /// This key uses an underscore while every other key uses hyphens, so each string must be
        /// kept exactly as written.
        /// </summary>
        public const string INTERCOM_TYPE = "intercom_type";
        public const string RX_BASE_DB = "rx-base-db";
        public const string TX_BASE_DB = "tx-base-db";
        public const string PRIVILEGED_MODE = "privileged-mode";
        public const string FIRMWARE_UPDATE_ENABLED = "firmware-update-enabled";
        public const string PTT_PAUSE = "ptt-pause";
        public const string PTT_MODE = "ptt-mode";
        public const string STM_DRIVER_WAIT_TIME = "stm-driver-wait-time";
        public const string STM_DRIVER_FLAGS = "stm-driver-flags";
        public const string HEARTBEAT_PERIOD = "heartbeat-period";
    }
}
