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
            // The version is compared by component, whatever the locale, so "1.100" passes while
            // "1.9" fails.
            if (Version.TryParse(stmDriverVersion, out Version version)
                && version >= new Version(1, 15))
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
            if (Version.TryParse(stmDriverVersion, out Version version)
                && version >= new Version(1, 27))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static bool ShieldIdSupportedByRDVI(string rdviVersion)
        {
            // This version is a whole build number. Null, empty or non-numeric input fails the
            // parse and reports no support.
            if (int.TryParse(rdviVersion, out int version)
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
        /// The same comparison by component applies, so "2.100" passes while "2.2" fails.
        /// </summary>
        public static bool DynamicShieldAddByDriver(string stmDriverVersion)
        {
            if (Version.TryParse(stmDriverVersion, out Version version)
                && version >= new Version(2, 16))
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
