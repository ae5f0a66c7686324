/*
 * Implements the detector interface without launching any process. ProcessStart does nothing, and
 * both queries return true only when the parameter list has more than one entry; this class adds
 * none, so they return false.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using talratec.rdaa.log;

namespace talratec.rdaa.shield
{
    public class StubShieldDetector : IShieldDetector
    {
        private readonly List<ShieldParam> shieldsParam = new List<ShieldParam>();
        private readonly int shieldCount;

        public StubShieldDetector(int shieldCount = 1)
        {
            this.shieldCount = shieldCount;            
        }

        public void ProcessStart()
        {
        }

        public bool IsShield30()
        {
            return this.shieldsParam.Count > 1;
        }

        public bool IsMultiShield()
        {
            return this.shieldsParam.Count > 1;
        }
    }
}
