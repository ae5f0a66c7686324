/*
 * Describes one shield in a collection. It carries identity and version strings and an RDDC
 * configuration. Audio and heartbeat settings are pushed in through write-only properties. A
 * dialplan given as a map from strings to string arrays can then be queried for room lists,
 * per-number phone properties and shifted room numbers.
 */
using System.Collections.Generic;
using talratec.rdaa.configuration;

namespace talratec.rdaa.shield
{
    public interface IShieldCollectionElement
    {
        string IntercomType { get; set; }
        string ChipID { get; }
        string ShieldVersion { get; set; }
        string ShieldRevision { get; set; }
        string RDVIVersion { get; set; }
        RDDCConfiguration RddcConfiguration { get; set; }

        /// <summary>
        /// These properties have setters only, so values passed in cannot be read back through this
        /// interface.
        /// </summary>
        bool IsPrivilegedMode { set; }
        double AudioRXVolume { set; }
        double AudioTXVolume { set; }
        double AudioPTTPause { set; }
        bool AudioPTTMode { set; }
        double HeartBeatPeriod { set; }
        string HeartBeatSTMDriverVersion { set; }

        void SetDialplan(Dictionary<string, string[]> dialplan);

        List<string> GetListRoomVirtual();

        List<string> GetListRoomBlack();

        PhoneProperty GetPhoneProperty(string number);

        string GetRoomWithShift(string number);
    }

    /// <summary>
    /// Pairs a status for the physical phone with one for the virtual phone.
    /// </summary>
    public struct PhoneProperty
    {
        public PhonePropertyEm physicalPhone;
        public PhonePropertyEm virtualPhone;
    }

    public struct Room
    {
        public string numberShift;
        public PhoneProperty phoneProperty;
    }

    public enum PhonePropertyEm
    {
        /// <summary>
        /// NBTYPE_NONE is 0, and the next two members take 1 and 2 implicitly, so they share values
        /// with NBTYPE_VIR and NBTYPE_PHY and compare equal to them.
        /// </summary>
        NBTYPE_NONE,
        NBTYPE_EXIST,
        NBTYPE_BLOCK,
        // Dialplan block codes: block virtual, block physical, both.
        NBTYPE_VIR = 1,
        NBTYPE_PHY = 2,
        NBTYPE_VIR_PHY = 3
    }
}
