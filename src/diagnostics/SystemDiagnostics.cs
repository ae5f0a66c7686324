/*
 * Counts running processes whose names start with "arecord" or "aplay", ignoring case, into public
 * static fields. Both counters are reset on each call; if listing the processes throws, the method
 * returns false and the counts may be partial.
 */
using System;
using System.Diagnostics;

namespace talratec.rdaa.diagnostics
{

    /// <summary>
    /// Класс для диагностики аудиожелеза
    /// </summary>
    public static class SystemDiagnostics
    {
        /// <summary>
        /// Only the two instance counters are written here; the start counters and the total time
        /// are not changed by this class.
        /// </summary>
        public static int m_ARecordProcessInstancesCount = 0;
        public static int m_APlayProcessInstancesCount = 0;
        public static int m_ARecordProcessStartCount = 0;
        public static int m_APlayProcessStartCount = 0;
        public static TimeSpan m_CurrentProcessTotalTime;
        public static bool CheckRunningProcesses()
        {
            try
            {
                m_APlayProcessInstancesCount = m_ARecordProcessInstancesCount = 0;

                foreach (Process process in Process.GetProcesses())
                {
                    if (process.ProcessName.ToLowerInvariant().StartsWith("arecord"))
                    {
                        m_ARecordProcessInstancesCount++;
                    }
                    else if (process.ProcessName.ToLowerInvariant().StartsWith("aplay"))
                    {
                        m_APlayProcessInstancesCount++;
                    }
                    // Each Process from GetProcesses is disposed once it has been checked.
                    process.Dispose();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
