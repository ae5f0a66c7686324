/*
 * Keeps a registry of NewShieldAdapter objects keyed by adapter UID. A multi-shield adapter gets a
 * UID hashed from its chip ID, while a single shield shares the head UID given to the constructor.
 * AddShield creates entries, and the lookup methods return null or false for an unknown UID rather
 * than throwing.
 */
using System.Collections.Generic;
using talratec.rdaa.utils;

namespace talratec.rdaa.shield
{

    public class ShieldCollections
    {
        public string HeadUID { get; private set; } = "*";
        private Dictionary<string, NewShieldAdapter> Collections = new Dictionary<string, NewShieldAdapter>();

        public ShieldCollections(string headUID)
        {
            HeadUID = headUID;
        }

        /// <summary>
        /// Adding is idempotent per UID. A repeat call returns the existing UID without updating
        /// that adapter's chip ID or flags. Because every non-multi shield maps to HeadUID, only
        /// the first such shield is stored.
        /// </summary>
        public string AddShield(string chipID, bool flagMultiShield, bool flagShield3x)
        {
            string AdapterUID;
            if (flagMultiShield)
            {
                 AdapterUID = GenerateShieldAdapterId(chipID);
            }
            else
            {
                AdapterUID = HeadUID;
            }

            if(Collections.ContainsKey(AdapterUID))
            {
                return AdapterUID;
            }

            NewShieldAdapter newShieldAdapter = new NewShieldAdapter();
            newShieldAdapter.ChipID = chipID;
            Collections.Add(AdapterUID, newShieldAdapter);
            Collections[AdapterUID].ChipID = chipID;
            Collections[AdapterUID].AdapterUID = AdapterUID;
            Collections[AdapterUID].IsShieldMulti = flagMultiShield;
            Collections[AdapterUID].IsShield3x = flagShield3x;

            return AdapterUID;
        }

        /// <summary>
        /// Returns the adapter through its interface; GetShieldObject returns the same entry as the
        /// concrete type.
        /// </summary>
        public IShieldCollectionElement Shield(string adapterUID)
        {
            if(Collections.ContainsKey(adapterUID))
            {
                return Collections[adapterUID];
            }

            return null; 
        }

        public bool ExistShield(string adapterUID)
        {
            if(Collections.ContainsKey(adapterUID))
            {
                return true;
            }

            return false;
        }

        public bool ExistShieldUID( string adapterUID )
        {
            if (Collections.ContainsKey(adapterUID))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Linear scan over every adapter's ChipID, since the dictionary is keyed by UID and not by
        /// chip.
        /// </summary>
        public bool ExistChipID( string chipID )
        {
            foreach (KeyValuePair<string, NewShieldAdapter> pair in Collections)
            {
                if (pair.Value.ChipID == chipID)
                {
                    return true;
                }
            }

            return false;
        }

        public NewShieldAdapter GetShieldObject(string adapterUID)
        {
            if(Collections.ContainsKey(adapterUID))
            {
                return Collections[adapterUID];
            }

            return null;
        }

        /// <summary>
        /// The same chip ID always yields the same UID, so re-adding a multi-shield reaches the
        /// existing entry.
        /// </summary>
        private string GenerateShieldAdapterId(string chipID)
        {
            StringToHash stringToHash = new StringToHash();
            return stringToHash.shake128(chipID);
        }
    }
}
