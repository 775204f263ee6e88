/*
 * Reference records read from the archive's textdata tables: the columns shared by items and
 * characters, and what an item adds to them.
 */
namespace Legacy_Clientless.GameData
{
    /// <summary>
    /// A row of itemdata or characterdata: id, code name, name string id and the four type ids.
    /// Name holds the English text of NameStrID, or the code name where none is found.
    /// </summary>
    public class RefObjCommon
    {
        public uint ID { get; set; }
        public string CodeName { get; set; } = string.Empty;
        public string NameStrID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public byte TypeID1 { get; set; }
        public byte TypeID2 { get; set; }
        public byte TypeID3 { get; set; }
        public byte TypeID4 { get; set; }
    }

    public class RefObjItem : RefObjCommon
    {
        public byte Rarity { get; set; }
        public byte ItemClass { get; set; }
        /// <summary>
        /// Three item classes share one degree: classes 1 to 3 are degree 1, 4 to 6 degree 2.
        /// </summary>
        public int Degree => (ItemClass + 2) / 3;
        /// <summary>
        /// For a stone, the stat group it raises (MATTR_... or NATTR_...).
        /// </summary>
        public string Desc1 { get; set; } = string.Empty;
    }

    /// <summary>
    /// A row of magicoption: the option's group (such as MATTR_LUCK), the degree it belongs to and
    /// its maximum value in Param1.
    /// </summary>
    public class RefMagicOption
    {
        public uint Id { get; set; }
        public string Group { get; set; } = string.Empty;
        public byte Degree { get; set; }
        public uint Param1 { get; set; }

        public uint GetMaxValue() => Param1;
    }
}
