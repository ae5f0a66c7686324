/*
 * Holds the module, rdvi and shield id strings reported for the STM side, each "*" until set, and
 * judges from them whether the driver is ready. Version checks parse the strings: module 1.15 or
 * higher for blacklist support, module 1.27 or higher and rdvi 326 or higher for shield id
 * support.
 */
using System;

namespace talratec.rdaa.stm
{
    public class STMDriver
    {
        public string ModuleVersion { get; set; }

        public string ShieldId { get; set; }

        public string RDVIVersion { get; set; }

        public STMDriver()
        {
            ModuleVersion = "*";
            ShieldId = "*";
            RDVIVersion = "*";
        }

        public bool BlackListSupport(string moduleVersion)
        {
            if (double.TryParse(moduleVersion, out double result) && result >= 1.15)
            {
                return true;
            }

            return false;
        }

        private bool ShieldIdSupportedBySTMDriver()
        {
            if (double.TryParse(ModuleVersion, out double result) && result >= 1.27)
            {
                return true;
            }
            return false;
        }

        public bool ShieldIdSupportedByRDVI(string rdviVersion)
        {
            if (int.TryParse(rdviVersion, out int result) && result >= 326)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ready once both versions are known. When module and rdvi both support shield ids, the
        /// shield id must be known too. For example, "1.30", "330", "*" gives false, while "1.20",
        /// "330", "*" gives true.
        /// </summary>
        public bool IsReady()
        {
            if (ModuleVersion.Equals("*"))
            {
                return false;
            }
            if (RDVIVersion.Equals("*"))
            {
                return false;
            }

            if (ShieldIdSupportedBySTMDriver() && ShieldIdSupportedByRDVI(RDVIVersion) && ShieldId.Equals("*"))
            {
                return false;
            }
            return true;
        }
    }
}
