/*
 * Builds an AlchemyStatSnapshot for one stat group of an item. White values are 5-bit fields
 * packed into the item's Variance, and blue values come from its MagicOptions with the cap taken
 * from reference data. Each snapshot also records whether a matching stone is in inventory, and
 * the bots use this to decide whether to start, continue or skip.
 */
using System;
using System.Linq;
using Legacy_Clientless.Bot;
using Legacy_Clientless.Models;
using Legacy_Clientless.Network;

namespace AlchemyOnly_Clientless
{
    /// <summary>
    /// Reads item stat values:
    /// white stat values from the item's variance bits; blue stat values from MagicOptions.
    /// </summary>
    internal static class AlchemyStatResolver
    {
        /// <summary>
        /// A 5-bit variance field holds 0 to 31, so 31 is the white cap.
        /// </summary>
        public const uint WhiteMaxValue = 31;

        public static AlchemyStatSnapshot? Read(SilkroadClient client, InventoryItem item, StoneRunConfig config)
        {
            var refItem = client.GameData?.GetRefItem(item.ItemId);
            if (refItem is null) return null;
            return config.Kind == StoneKind.White ? ReadWhite(client, item, refItem, config.Group) : ReadBlue(client, item, refItem, config.Group);
        }

        public static AlchemyStatSnapshot? ReadWhite(SilkroadClient client, InventoryItem item, Legacy_Clientless.GameData.RefObjItem refItem, string group)
        {
            var slot = MagicStoneBot.ResolveVarianceSlot(refItem, group);
            // A slot of 0xFF is treated as no variance slot for this group, so no snapshot is
            // returned.
            if (slot == 0xFF) return null;
            var value = ReadVarianceSlot(item, slot);
            var pct = ToPercent(value, WhiteMaxValue);
            var hasStone = AlchemyOnlyInventory.FindAttributeStone(client, group, refItem.Degree) is not null;
            // The sixth argument is true only when the stat is below the cap and a matching stone
            // was found.
            return new AlchemyStatSnapshot(group, FormatStatLabel(group), value, WhiteMaxValue, pct, value < WhiteMaxValue && hasStone, "white", hasStone);
        }

        public static AlchemyStatSnapshot? ReadBlue(SilkroadClient client, InventoryItem item, Legacy_Clientless.GameData.RefObjItem refItem, string group)
        {
            // Tries the degree-specific option first, then any option of the group; zero from both
            // means the stat does not apply.
            var max = client.GameData?.GetMagicOption(group, (byte)refItem.Degree)?.GetMaxValue() ?? client.GameData?.GetMagicOptionByGroup(group)?.GetMaxValue() ?? 0;
            if (max == 0) return null;
            var value = ReadMagicOptionValue(client, item, group);
            var pct = ToPercent(value, max);
            var hasStone = AlchemyOnlyInventory.FindMagicStone(client, group, refItem.Degree) is not null;
            return new AlchemyStatSnapshot(group, FormatStatLabel(group), value, max, pct, value < max && hasStone, "blue", hasStone);
        }

        public static uint ReadMagicOptionValue(SilkroadClient client, InventoryItem item, string group)
        {
            foreach (var option in item.MagicOptions)
            {
                var refOpt = client.GameData?.GetMagicOption(option.Id);
                // The first option whose reference group matches, ignoring case, wins; an item
                // without one reads as 0.
                if (refOpt is not null && string.Equals(refOpt.Group, group, StringComparison.OrdinalIgnoreCase)) return option.Value;
            }
            return 0;
        }

        public static uint ReadVarianceSlot(InventoryItem item, byte slot)
        {
            // Slot n occupies bits 5n to 5n+4; for slot 2 the shift is 10 and the mask is 31 <<
            // 10, so a Variance of 0x7C00 reads 31.
            var shift = slot * 5;
            var fieldMask = 31UL << shift;
            return (uint)((item.Variance & fieldMask) >> shift);
        }

        /// <summary>
        /// For example, 20 of 31 is about 64.5 percent and rounds to 65; a zero max gives 0 instead
        /// of dividing.
        /// </summary>
        public static int ToPercent(uint value, uint max) => max == 0 ? 0 : (int)Math.Round(value * 100.0 / max);

        public static string FormatStatLabel(string code)
        {
            // For example, MATTR_SOLID becomes solid and then Solid; empty pieces from doubled
            // underscores are dropped before each first letter is read.
            var cleaned = code.Replace("NATTR_", "", StringComparison.OrdinalIgnoreCase).Replace("MATTR_", "", StringComparison.OrdinalIgnoreCase).Replace('_', ' ').ToLowerInvariant();
            return string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
        }
    }
}
