/*
 * Runs an external shield detector executable once and reads its standard output to decide whether
 * a Shield 3.0 or later, or a multi-shield setup, is present. ProcessStart must be called before
 * IsShield30, because IsShield30 splits stdoutMessage, which stays null until ProcessStart sets
 * it. IsMultiShield only reports what the last IsShield30 call found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using talratec.rdaa.log;

namespace talratec.rdaa.shield
{
    public class ShieldParam
    {
        public int Version { get; set; }
        public int Revision { get; set; }
        public int Address { get; set; }
        public string ShieldId { get; set; }
    }

    public class ShieldDetector : IShieldDetector
    {
        private readonly List<ShieldParam> shieldsParam = new List<ShieldParam>();
        private readonly ILogger logger;
        private readonly Process process;
        private bool isMultiShield = false;
        private string stdoutMessage;

        public ShieldDetector(): this(new MainLogger())
        {
        }        

        public ShieldDetector(ILogger logger)
        {
            this.logger = logger;
            this.process = new Process();

            this.process.StartInfo = new ProcessStartInfo()
            {
                FileName = "/var/rdos/rdvi-software/shared/Shield_detector",
                WorkingDirectory = ".",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
        }

        /// <summary>
        /// The process is disposed at the end of this method, so each instance can run the detector
        /// once.
        /// </summary>
        public void ProcessStart()
        {
            bool detectorExists = File.Exists("/var/rdos/rdvi-software/shared/Shield_detector");

            if (detectorExists)
            {                
                this.process.EnableRaisingEvents = false;
                this.process.Start();
                // Waits up to two minutes; on timeout the detector is killed and reports nothing.
                if(this.process.WaitForExit(120000))
                {
                    stdoutMessage = this.process.StandardOutput.ReadToEnd();                
                    this.logger.Log("RDAA: shield detector : {0}", stdoutMessage); 
                }               
                else
                {
                    this.process.Kill();
                    // An empty output makes IsShield30 find no matching line and return false.
                    stdoutMessage = "";
                }
                this.process.Dispose();
            }
            else
            {
                // A missing executable is logged, and the detector is treated as having reported
                // nothing.
                stdoutMessage = "";
                this.logger.Log("RDAA: Error! ShieldDetector not found");
            }
        }

        public bool IsShield30()
        {
            string[] stdoutMessageSplit = stdoutMessage.Split(Environment.NewLine);

            foreach (string line in stdoutMessageSplit)
            {
                // Any line containing "address", in any case, marks a multi-shield and returns
                // true at once, whatever the version lines say.
                if (line.ToLowerInvariant().Trim().Contains("address"))
                {
                    this.isMultiShield = true;  // multishield Shield 3.0
                    return true;
                }
            }

            foreach (string line in stdoutMessageSplit)
            {                
                // Expects lines such as "Shield: 31": 31 >= 30 gives true, while "Shield: 20" does
                // not match.
                string[] param = line.Split(": ");

                if(param[0].ToLowerInvariant().Trim() == "shield" && Int32.TryParse(param[1].Trim(), out int version))
                {
                    if (version >= 30)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public bool IsMultiShield()
        {
            return this.isMultiShield;
        }
    }
}
