/*
 * Where an item's white stats lie in its variance: five bits a stat, in a slot order that depends
 * on the item's class (TypeID3 6 weapon, 4 shield, 5 accessory, anything else protector).
 */
using Legacy_Clientless.GameData;

namespace Legacy_Clientless.Bot
{
    public static class MagicStoneBot
    {
        private static readonly string[] WeaponSlots = { "DUR", "PASTR", "MAINT", "HR", "PA", "MA", "CRITICAL" };
        private static readonly string[] ShieldSlots = { "DUR", "PDSTR", "MDINT", "BR", "PD", "MD" };
        private static readonly string[] ProtectorSlots = { "DUR", "PDSTR", "MDINT", "PD", "MD", "ER" };
        private static readonly string[] AccessorySlots = { "PAR", "MAR" };

        /// <summary>
        /// The variance slot of a white stat group such as NATTR_PA, or 0xFF where the item has
        /// no such stat; only equipment (TypeID2 1) has white stats.
        /// </summary>
        public static byte ResolveVarianceSlot(RefObjItem item, string group)
        {
            if (item.TypeID2 != 1) return 0xFF;
            var code = group.StartsWith("NATTR_", StringComparison.OrdinalIgnoreCase) ? group[6..] : group;
            var slots = item.TypeID3 switch
            {
                6 => WeaponSlots,
                4 => ShieldSlots,
                5 => AccessorySlots,
                _ => ProtectorSlots
            };
            var slot = Array.FindIndex(slots, name => name.Equals(code, StringComparison.OrdinalIgnoreCase));
            return slot < 0 ? (byte)0xFF : (byte)slot;
        }
    }
}
