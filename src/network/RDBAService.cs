using System;
using talratec.rdaa.configuration;
using talratec.rdaa.log;

namespace talratec.rdaa.network
{
    public class RDBAService
    {
        public RDBAService(AuthConfiguration authConfiguration, ILogger logger)
        {
        }

        public RDDCConfiguration Register(string uid, int address, bool isMultiShield = false)
        {
            throw new NotImplementedException();
        }

        public void RefreshToken()
        {
            throw new NotImplementedException();
        }

        public void SendVersionInfo(SystemConfiguration systemConfiguration, int address, string chipID, string shieldVersion, string rdviVersion, string stmDriverVersion, string uid)
        {
            throw new NotImplementedException();
        }

        public string GetVideSources(string uid)
        {
            throw new NotImplementedException();
        }
    }
}
