/*
 * Decides whether the shield reports version 30 or higher by running an external detector program,
 * if its file exists, and reading its standard output after it exits. Each output line is split at
 * ':' into a key and a value, and the last integer value under the key "shield" (case and spaces
 * ignored) is kept. Returns false when the file is missing, when the detector times out, or when
 * no such value reaches 30.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace talratec.rdaa.diagnostics
{
    /// <summary>
    /// Проверка версии шилда 3 выше
    /// </summary>
    public class ShieldVersionChecker
    {
        /// <summary>
        /// Set anew on each Check call that finds the detector, and disposed at the end of that
        /// call.
        /// </summary>
        private Process m_Process;
        public ShieldVersionChecker()
        {
        }

        public bool Check()
        {
            bool shield4xPresent = false;
            if (File.Exists("/var/rdos/rdvi-software/shared/Shield_detector"))
            {
                m_Process = new Process();
                m_Process.StartInfo = new ProcessStartInfo()
                {
                    FileName = "/var/rdos/rdvi-software/shared/Shield_detector",
                    Arguments = "",
                    WorkingDirectory = ".",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                m_Process.EnableRaisingEvents = false;
                m_Process.Start();

                // If the detector has not exited after 120 s, it is killed and the result is false.
                if (m_Process.WaitForExit(120000))
                {
                    // Example: output lines "Shield: 41" and "Revision: 2" give shield = 41, so
                    // the result is true; a line "Shield: x" is skipped and leaves the earlier
                    // value in place.
                    string[] lines = m_Process.StandardOutput.ReadToEnd().Split(Environment.NewLine);
                    int shield = 0;
                    foreach (var line in lines)
                    {
                        string[] values = line.Split(':');
                        switch (values[0].ToLowerInvariant().Trim())
                        {
                            case "shield":
                                if (!int.TryParse(values[1].Trim(), out int j))
                                {
                                    continue;
                                }
                                else
                                {
                                    shield = j;
                                }
                                continue;
                            case "revision":
                                int.TryParse(values[1].Trim(), out int i);
                                break;
                        }
                    }
                    // The raw integer is compared, so 29 gives false and 30 gives true.
                    if (shield >= 30)
                    {
                        shield4xPresent = true;
                    }
                }
                else
                {
                    m_Process.Kill();
                }
                m_Process.Dispose();
            }
            return shield4xPresent;
        }
    }
}
