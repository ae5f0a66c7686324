/*
 * Holds one shield adapter's settings (audio volumes, PTT pause, heartbeat period, version
 * strings, shield-type flags) and a room table built from a dialplan. SetDialplan rebuilds the
 * table from scratch. GetPhoneProperty, GetRoomWithShift, GetListRoomVirtual and GetListRoomBlack
 * only read it. Each room stores a shift number and a pair of states, one for the virtual phone
 * and one for the physical phone.
 */
using System;
using System.Collections.Generic;
using talratec.rdaa.log;
using talratec.rdaa.utils;
using talratec.rdaa.heartbeat;
using talratec.rdaa.configuration;
using talratec.rdaa.sound;

namespace talratec.rdaa.shield
{
    public class NewShieldAdapter: IAudioConfiguration, 
        IHeartbeatConfiguration, IShieldCollectionElement, ILoggerShieldInfo
    {
        public double AudioRXVolume { get; set; } = 60.0;
        public double AudioTXVolume { get; set; } = 60.0; // TX volume
        public double AudioPTTPause { get; set; } = 1000.0;
        public double HeartBeatPeriod { get; set; } = 120.0;

        public string HeartBeatSTMDriverVersion { get; set; } = "*";

        public bool IsShield3x { get; set; } = false;
        public bool IsShieldMulti { get; set; } = false;

        public string ChipID { get; set; } = "*";

        public string AdapterUID { get; set; } = "*";

        public string ShieldVersion { get; set; } = "20";
        public string ShieldRevision { get; set; } = "0"; //Shield revision = 0
        public string RDVIVersion { get; set; } = "*";
        public string IntercomType { get; set; } = "10";

        public void SetDialplan(Dictionary<string, string[]> dialplan)
        {
            // Clearing first means each call replaces the previous dialplan, so a room missing
            // from the new dialplan disappears.
            rooms.Clear();

            foreach(var room in dialplan)
            {
                // Each value array needs at least four entries: index 1 is the shift number, index
                // 2 is "1" when the room has no physical phone, and index 3 is the numeric block
                // code. A shorter array throws IndexOutOfRangeException.
                bool noPhysicalPhone = room.Value[2].Equals("1");
                // Room and PhoneProperty are assigned field by field without being constructed, so
                // they are value types, and reading them from the dictionary yields copies.
                Room newRoom;

                // The virtual phone starts as existing, and the block code can only turn it into
                // blocked, never into none.
                newRoom.phoneProperty.virtualPhone = PhonePropertyEm.NBTYPE_EXIST;
                newRoom.numberShift = room.Value[1];

                int dialplanCode = 0;
                // A room whose code is not an integer is skipped entirely: GetPhoneProperty then
                // reports NONE/NONE for it, and GetRoomWithShift throws.
                if (int.TryParse(room.Value[3], out dialplanCode))
                {
                    if( noPhysicalPhone ) { newRoom.phoneProperty.physicalPhone = PhonePropertyEm.NBTYPE_NONE; }
                    else { newRoom.phoneProperty.physicalPhone = PhonePropertyEm.NBTYPE_EXIST; }
                    // Example: Value[2] = "0" and a code equal to (int)NBTYPE_PHY. Physical starts
                    // as EXIST and becomes BLOCK, while virtual stays EXIST, so the room lands in
                    // GetListRoomVirtual. A code matching no case leaves both states as set above.
                    switch (dialplanCode)
                    {
                        case (int)PhonePropertyEm.NBTYPE_VIR:
                            newRoom.phoneProperty.virtualPhone = PhonePropertyEm.NBTYPE_BLOCK;
                            break;
                        case (int)PhonePropertyEm.NBTYPE_PHY:
                            newRoom.phoneProperty.physicalPhone = PhonePropertyEm.NBTYPE_BLOCK;
                            break;
                        case (int)PhonePropertyEm.NBTYPE_VIR_PHY:
                            newRoom.phoneProperty.virtualPhone = PhonePropertyEm.NBTYPE_BLOCK;
                            newRoom.phoneProperty.physicalPhone = PhonePropertyEm.NBTYPE_BLOCK;
                            break;
                        case (int)PhonePropertyEm.NBTYPE_NONE:
                            break;
                        default:
                            break;
                    }
                    // Keys come from a dictionary and rooms was just cleared, so Add cannot meet a
                    // duplicate key here.
                    rooms.Add(room.Key, newRoom);
                }
            }
        }

        public PhoneProperty GetPhoneProperty(string number)
        {
            if(rooms.ContainsKey(number))
            {
                return rooms[number].phoneProperty;
            }

            // A number not in the table gets NONE for both phones instead of an exception.
            PhoneProperty defaultProperty;
            defaultProperty.physicalPhone = PhonePropertyEm.NBTYPE_NONE;
            defaultProperty.virtualPhone = PhonePropertyEm.NBTYPE_NONE;

            return defaultProperty;
        }

        public string GetRoomWithShift(string number)
        {
            // Unlike GetPhoneProperty, this indexer throws KeyNotFoundException for a number not
            // in the table.
            return rooms[number].numberShift;
        }

        private Dictionary<string, Room> rooms = new Dictionary<string, Room>();

        public List<string> GetListRoomVirtual()
        {
            List<string> myListRoomVirtual = new List<string>();
            foreach (KeyValuePair<string, Room> room in rooms)
            {
                // A room counts as virtual when its virtual phone exists and its physical phone is
                // either absent or blocked.
                if(room.Value.phoneProperty.virtualPhone == PhonePropertyEm.NBTYPE_EXIST && room.Value.phoneProperty.physicalPhone == PhonePropertyEm.NBTYPE_NONE ||
                    room.Value.phoneProperty.virtualPhone == PhonePropertyEm.NBTYPE_EXIST && room.Value.phoneProperty.physicalPhone == PhonePropertyEm.NBTYPE_BLOCK)
                {
                    myListRoomVirtual.Add(room.Key);
                }
            }

            return myListRoomVirtual;
        }

        public List<string> GetListRoomBlack()
        {
            List<string> myListRoomBlack = new List<string>();
            foreach (KeyValuePair<string, Room> room in rooms)
            {
                // A room counts as black when its physical phone is blocked and its virtual phone
                // is blocked or absent. For example, a code equal to (int)NBTYPE_VIR_PHY gives
                // BLOCK/BLOCK and lands here.
                if (room.Value.phoneProperty.virtualPhone == PhonePropertyEm.NBTYPE_BLOCK && room.Value.phoneProperty.physicalPhone == PhonePropertyEm.NBTYPE_BLOCK ||
                    room.Value.phoneProperty.virtualPhone == PhonePropertyEm.NBTYPE_NONE && room.Value.phoneProperty.physicalPhone == PhonePropertyEm.NBTYPE_BLOCK)
                {
                    myListRoomBlack.Add(room.Key);
                }
            }

            return myListRoomBlack;
        }

        public RDDCConfiguration RddcConfiguration { get; set; }

        public bool IsPrivilegedMode { get; set; }
        public bool AudioPTTMode { get; set; }
    }
}
