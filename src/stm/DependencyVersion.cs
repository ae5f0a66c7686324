using System;

namespace talratec.rdaa.stm
{
    public static class DependencyVersion
    {
        /// <summary>
        /// Version where BlacklistUpdate packet support by driver launched 
        /// </summary>
        public static bool BlackListSupportByDriver(string stmDriverVersion)
        {
            // The version is compared as a decimal number, not by component, so "1.9" passes while
            // "1.100" parses as 1.1 and fails. Parsing uses the current culture's decimal
            // separator.
            if (double.TryParse(stmDriverVersion, out double version)
                && version >= 1.15)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static bool ShieldIdSupportedByDriver(string stmDriverVersion)
        {
            if (double.TryParse(stmDriverVersion, out double version)
                && version >= 1.27)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static bool ShieldIdSupportedByRDVI(string RDVIVersion)
        {
            // This version is a whole build number. Null, empty or non-numeric input fails the
            // parse and reports no support.
            if (int.TryParse(RDVIVersion, out int version)
                && version >= 326)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// The same decimal comparison applies, so "2.2" (2.2) passes while "2.100" (2.1) fails.
        /// </summary>
        public static bool DynamicShieldAddByDriver(string stmDriverVersion)
        {
            if (double.TryParse(stmDriverVersion, out double version)
                && version >= 2.16)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
