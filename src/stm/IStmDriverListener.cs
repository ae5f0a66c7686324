/*
 * Callbacks the STM driver module makes: one event method per kind of parsed driver line, plus
 * pool queries it uses when building dialplans and when restoring shields after a restart.
 */
using System.Collections.Generic;

namespace talratec.rdaa.stm
{
    /// <summary>
    /// Receives the STM driver's events, and answers what the driver module needs to know of the pool.
    /// </summary>
    public interface IStmDriverListener
    {
        /// <summary>
        /// Called for a shield line of at least seven fields, with fields two to six passed in
        /// order.
        /// </summary>
        void AddShield(int shieldAddress, string chipID, string versionRdvi, string betaRdvi, string versionShield, string revisionShield);
        void RemoveShieldInPool(int shieldAddress);
        void OnDial(int shieldAddress, string dialed, string intercomIndex);
        void OnDrop(int shieldAddress);
        void OnPickup(int shieldAddress);
        void OnOpen(int shieldAddress);
        void OnOpenDetected(int shieldAddress);
        void OnKeyOpen(int shieldAddress, string dialed);
        void OnMessage(int shieldAddress, string messageBody);
        void OnSTMDriverVersion(string version);
        /// <summary>
        /// STMDriverModule checks this, then reads GetShieldIntercom, for each earlier reported
        /// address once a restarted driver reports its version.
        /// </summary>
        bool ExistAddressPoolShield(int shieldAddress);
        string GetShieldIntercom(int shieldAddress);
        List<string> GetRoomsVirtual(int shieldAddress);
        List<string> GetRoomsBlack(int shieldAddress);
    }
}
