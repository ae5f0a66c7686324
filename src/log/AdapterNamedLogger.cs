/*
 * Prints log lines to the console behind a colon-separated prefix: adapter id, rdvi, shield
 * version, intercom type, application, OS image and STM module versions, then the UTC time to the
 * millisecond. The rdvi and shield version come from the two setters and read "*" until they are
 * called; everything else is read on each Log call.
 */
using System;

using talratec.rdaa.shield;

namespace talratec.rdaa.log
{
    public class AdapterNamedLogger : ILogger
    {
        private readonly String adapterId;

        private string shieldRdvi = "*";

        private string shieldVersion = "*";

        public AdapterNamedLogger(string adapterId)
        {
            this.adapterId = adapterId;
        }

        public void SetShieldVersion(string shieldVersion)
        {
            this.shieldVersion = shieldVersion;
        }

        public void SetRdvi(string shieldRdvi)
        {
            this.shieldRdvi = shieldRdvi;
        }

        public void Log(string format, params object[] arguments)
        {
            // The adapter is looked up by id on every call rather than held, so the prefix shows
            // its intercom type as it is at that moment.
            IShieldAdapter shieldAdapter = RDAA.GetShieldAdapterById(adapterId);
            Console.WriteLine(
                    $"RDAA: " +
                    $"{shieldAdapter.Id }:" +
                    $"{shieldRdvi}:" +
                    $"{shieldVersion}:" +
                    $"{shieldAdapter.IntercomTypeReceivedFromRDDC}:" +
                    $"{RDAA.systemConfiguration.ApplicationVersion}:" +
                    $"{RDAA.systemConfiguration.OsImageVersion}:" +
                    $"{RDAA.STMDriver.ModuleVersion} " +
                    $"device_time_utc:{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff")} " +
                    format,
                arguments);
        }
    }
}
