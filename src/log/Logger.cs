/*
 * Writes log lines to the console in three ways. The static Logger adds a prefix built from the
 * adapter ID alone, MainLogger forwards to it, and RDAPlusLogger builds a fuller prefix from its
 * shield information. LogBaseMessage builds every prefix, so each path needs
 * RDAA.systemConfiguration for the application and OS image versions.
 */
using System;

namespace talratec.rdaa.log
{
    static class Logger
    {
        public static void Log(string format, params object[] arguments)
        {
            // The lock keeps the prefix and the message of one call together when several threads
            // log at once; SimpleLog uses the same lock.
            lock (m_Lock)
            {
                Console.Write(LogBaseMessage.get_message(RDAA.systemConfiguration.AdapterID));
                Console.WriteLine(format, arguments);
            }
        }

        public static void SimpleLog(string format, params object[] arguments)
        {
            lock (m_Lock)
            {
                Console.WriteLine(format, arguments);
            }
        }

        private static readonly object m_Lock = new object();
    }
    public class MainLogger : ILogger
    {
        public void Log(string format, params object[] arguments)
        {
            Logger.Log(format, arguments);
        }
    }
    public class RDAPlusLogger : ILoggerRDAPlus, ILogger
    {
        private string macAddress;
        private int shieldAddress;
        private string stmDriverVersion;
        private ILoggerShieldInfo shieldInfo;
        public RDAPlusLogger(ILoggerShieldInfo shieldInfo, int shieldAddress, string macAddress, string stmDriverVersion="*")
        {
            UpdateInfo(shieldInfo,shieldAddress,macAddress,stmDriverVersion);
        }
        /// <summary>
        /// Replaces all four values; leaving out stmDriverVersion resets it to "*".
        /// </summary>
        public void UpdateInfo(ILoggerShieldInfo shieldInfo, int shieldAddress, string macAddress, string stmDriverVersion="*")
        {
            this.macAddress = macAddress;
            this.shieldAddress = shieldAddress;
            this.stmDriverVersion = stmDriverVersion;
            this.shieldInfo = shieldInfo;
        }
        public void Log(string format, params object[] arguments)
        {
            Console.WriteLine(LogBaseMessage.get_message(
                shieldInfo.AdapterUID,
                stmDriverVersion,
                shieldInfo.RDVIVersion,
                shieldInfo.ShieldVersion + "." + shieldInfo.ShieldRevision,
                shieldInfo.IntercomType)+format,arguments);
        }
        public void LogHeartbeat(string format)
        {
            // On a multi-shield unit, the heartbeat line also names the shield address and MAC
            // address passed in.
            if (shieldInfo.IsShieldMulti)
            {
                Log(format + " : Shield " + shieldAddress.ToString() + " : " + macAddress);
            } else
            {
                Log(format);
            }
        }
    }
    public static class LogBaseMessage
    {
        public static string get_message(string uid = "*",
            string stmDriverVersion="*",
            string rdvi="*",
            string shieldVers="*.*",
            string intercom="*")
        {
            string currentTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff");
            // Field order differs from parameter order: the STM driver version comes after the two
            // system versions. With all defaults the prefix is "RDAA: *:*:*.*:*:<app>:<os>:*
            // device_time_utc:<time> ", with the time in UTC to the millisecond.
            return String.Format("RDAA: {0}:{1}:{2}:{3}:{4}:{5}:{6} device_time_utc:{7} ",
                uid,
                rdvi,
                shieldVers,
                intercom,
                RDAA.systemConfiguration.ApplicationVersion,
                RDAA.systemConfiguration.OsImageVersion,
                stmDriverVersion,
                currentTime);
        }
    }
}
