/*
 * Maintains a JSON file that describes the hardware as one head record plus a list of shield
 * records. CreateFile makes the directory and an empty file. PutRDAHead, PutRDAShield and
 * RemoveRDAShield each read the whole file, deserialize it (starting a new document when the file
 * is empty), change one part, and rewrite the whole file indented. Shields are identified only by
 * their Address string. The file must exist before any Put or Remove call, since each of these
 * opens it for reading.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace talratec.rdaa.shield
{
    public class ShieldListFile
    {
        private class RDAHardwareHead
        {
            public string Type { get; set; }
            public string UID { get; set; }
            public string RDOS { get; set; }
            public string RDAA { get; set; }
        }

        private class RDAHardwareShield
        {
            public string Type { get; set; }
            public string UID { get; set; }
            public string Address { get; set; }
            public string Version { get; set; }            
            public string Revision { get; set; }
            public string RDVI { get; set; }
        }

        private class RDAHardware
        {
            public RDAHardwareHead Head { get; set; } = new RDAHardwareHead();
            public List<RDAHardwareShield> Shields { get; set; } = new List<RDAHardwareShield>();            
        }

        private readonly string DirShieldList;
        private readonly string FileShieldList;

        /// <summary>
        /// Two heads are equal only when all four strings match; under string equality a null
        /// matches only another null.
        /// </summary>
        private bool RDAHardwareHeadEquals(RDAHardwareHead rdaHardwareHead1, RDAHardwareHead rdaHardwareHead2)
        {
            if(rdaHardwareHead1.UID != rdaHardwareHead2.UID || rdaHardwareHead1.Type != rdaHardwareHead2.Type || 
                rdaHardwareHead1.RDOS != rdaHardwareHead2.RDOS || rdaHardwareHead1.RDAA != rdaHardwareHead2.RDAA)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches on Address alone, so a shield with new type, UID or version but the same address
        /// counts as the same entry. The first match wins.
        /// </summary>
        private int IndexOfRDAHardwareShield(List<RDAHardwareShield> rdaHardwareShields1, RDAHardwareShield rdaHardwareShield2)
        {
            for(int i=0; i < rdaHardwareShields1.Count; i++)
            {
                if(rdaHardwareShields1[i].Address == rdaHardwareShield2.Address)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Compares against the decimal text of the number: 3 matches "3" but not "03".
        /// </summary>
        private int IndexOfRDAHardwareShieldAddress(int shieldAddress, List<RDAHardwareShield> rdaHardwareShields)
        {
            for (int i = 0; i < rdaHardwareShields.Count; i++)
            {
                if (rdaHardwareShields[i].Address == shieldAddress.ToString())
                {
                    return i;
                }
            }

            return -1;            
        }

        /// <summary>
        /// StreamWriter on a path overwrites rather than appends, so the file always holds a single
        /// JSON document.
        /// </summary>
        private void WriteRDAHardwareToFile(RDAHardware rdaHardware)
        {            
            string jsonString = JsonSerializer.Serialize(rdaHardware, new JsonSerializerOptions { WriteIndented = true });
            StreamWriter writer = new StreamWriter(this.FileShieldList);
            writer.Write(jsonString);
            writer.Flush();
            writer.Close();
        }


        public ShieldListFile( string DirShieldList, string FileShieldList )
        {
            this.DirShieldList = DirShieldList;
            this.FileShieldList = FileShieldList;
        }

        /// <summary>
        /// Any existing file is deleted, so each run starts with no head and no shields.
        /// </summary>
        public void CreateFile()
        {
            Directory.CreateDirectory(DirShieldList);

            if (File.Exists(FileShieldList))
            {
                File.Delete(FileShieldList);
            }

            File.Create(FileShieldList).Close();
        }

        public void PutRDAHead( string type, string uid, string rdos, string rdaa )
        {
            RDAHardwareHead rdaHardwareHead = new RDAHardwareHead();
            rdaHardwareHead.Type = type;
            rdaHardwareHead.UID = uid;
            rdaHardwareHead.RDOS = rdos;
            rdaHardwareHead.RDAA = rdaa;

            StreamReader reader = new StreamReader(this.FileShieldList);
            string rdaHardwareJsonString = reader.ReadToEnd();
            reader.Close();

            // An empty file means nothing has been written yet, so a fresh document with just this
            // head and no shields is written.
            if(string.IsNullOrEmpty(rdaHardwareJsonString))
            {
                RDAHardware rdaHardware1 = new RDAHardware();
                rdaHardware1.Head = rdaHardwareHead;
                this.WriteRDAHardwareToFile(rdaHardware1);
                return;
            }

            // Malformed JSON makes Deserialize throw JsonException. A literal null returns null,
            // and the file is then left untouched.
            RDAHardware rdaHardware = JsonSerializer.Deserialize<RDAHardware>(rdaHardwareJsonString);
            if(rdaHardware == null)
            {
                return;
            }

            // Existing shields are kept; only the head record is replaced.
            rdaHardware.Head = rdaHardwareHead;

            this.WriteRDAHardwareToFile(rdaHardware);
        }

        public void PutRDAShield(string type, string uid, string address, string version, string revision, string rdvi)
        {
            RDAHardwareShield rdaHardwareShield = new RDAHardwareShield();
            rdaHardwareShield.Type = type;
            rdaHardwareShield.UID = uid;
            rdaHardwareShield.Address = address;
            rdaHardwareShield.Version = version;
            rdaHardwareShield.Revision = revision;
            rdaHardwareShield.RDVI = rdvi;

            StreamReader reader = new StreamReader(this.FileShieldList);
            string rdaHardwareJsonString = reader.ReadToEnd();
            reader.Close();

            // In an empty file the new document's head keeps null fields, and those nulls are
            // serialized as they are.
            if (string.IsNullOrEmpty(rdaHardwareJsonString))
            {
                RDAHardware rdaHardware1 = new RDAHardware();
                rdaHardware1.Shields.Add(rdaHardwareShield);
                this.WriteRDAHardwareToFile(rdaHardware1);
                return;
            }

            RDAHardware rdaHardware = JsonSerializer.Deserialize<RDAHardware>(rdaHardwareJsonString);
            if( rdaHardware == null )
            {
                return;
            }

            int index = 0;
            // Example: if address "2" is already listed, its entry is replaced at the same
            // position, keeping list order; otherwise the shield is appended.
            if((index = IndexOfRDAHardwareShield( rdaHardware.Shields, rdaHardwareShield )) < 0 )
            {
                rdaHardware.Shields.Add(rdaHardwareShield);
            }
            else
            {
                rdaHardware.Shields[index] = rdaHardwareShield;
            }

            this.WriteRDAHardwareToFile(rdaHardware);
        }

        public void RemoveRDAShield(int address)
        {
            StreamReader reader = new StreamReader(this.FileShieldList);
            string rdaHardwareJsonString = reader.ReadToEnd();
            reader.Close();

            // With an empty file or an unlisted address nothing is written.
            if (!string.IsNullOrEmpty(rdaHardwareJsonString))
            {
                RDAHardware rdaHardware = JsonSerializer.Deserialize<RDAHardware>(rdaHardwareJsonString);
                if( rdaHardware == null )
                {
                    return;
                }

                int index = 0;
                if((index = IndexOfRDAHardwareShieldAddress( address, rdaHardware.Shields )) >= 0)
                {
                    rdaHardware.Shields.Remove(rdaHardware.Shields[index]);
                    WriteRDAHardwareToFile(rdaHardware);
                }
            }
        }        
    }
}
