/*
 * Finds alchemy materials in a character's main inventory. Elixirs are recognised by keywords in
 * their code and display names, and each elixir's category must match the target's category, which
 * GetCategory takes from the target's TypeID3. Powders are found by a code-name substring. Magic
 * and attribute stones are found by looking up each item's reference record in the client's game
 * data and checking its type IDs, degree and Desc1 group. Every finder returns null when nothing
 * matches, and the stone finders pick the lowest slot.
 */
using System;
using System.Linq;
using Legacy_Clientless.GameData;
using Legacy_Clientless.Models;
using Legacy_Clientless.Network;

namespace AlchemyOnly_Clientless;

internal static class AlchemyOnlyInventory
{
    public static AlchemyItemCategory GetCategory(InventoryItem item)
    {
        // Any TypeID3 other than 4, 5 or 6 is treated as Protector.
        return item.TypeID3 switch
        {
            4 => AlchemyItemCategory.Shield,
            5 => AlchemyItemCategory.Accessory,
            6 => AlchemyItemCategory.Weapon,
            _ => AlchemyItemCategory.Protector
        };
    }

    public static InventoryItem? FindElixir(SilkroadClient client, InventoryItem target)
    {
        var category = GetCategory(target);

        // Returns the first matching elixir in the order GetAllItems yields items.
        foreach (var item in client.CharInfo.MainInventory.GetAllItems())
        {
            if (!LooksLikeElixir(item))
            {
                continue;
            }

            var elixirCategory = GetElixirCategory(item);
            // An elixir whose category is unknown is null and never equals the target's category,
            // so it is skipped.
            if (elixirCategory == category)
            {
                return item;
            }
        }

        return null;
    }

    public static string GetCategoryLabel(AlchemyItemCategory category)
    {
        return category switch
        {
            AlchemyItemCategory.Weapon => "weapon",
            AlchemyItemCategory.Protector => "protector",
            AlchemyItemCategory.Shield => "shield",
            AlchemyItemCategory.Accessory => "accessory",
            _ => "unknown"
        };
    }

    private static bool LooksLikeElixir(InventoryItem item)
    {
        // Items that cannot stack or have an amount of zero are never treated as elixirs.
        if (!item.IsStackable || item.Amount == 0)
            return false;

        // Code name and display name are joined and upper-cased, so a keyword in either one
        // matches regardless of case.
        var upper = (item.CodeName + " " + item.DisplayName).ToUpperInvariant();
        return upper.Contains("ELIXIR") || upper.Contains("REINFORCE_RECIPE") || upper.Contains("ENHANCER");
    }

    private static AlchemyItemCategory? GetElixirCategory(InventoryItem item)
    {
        var upper = (item.CodeName + " " + item.DisplayName).ToUpperInvariant();

        // Checks run in order, and the first group that hits wins: a name containing both ACC_ and
        // WEAPON counts as Accessory.
        if (upper.Contains("ACCESSORY") || upper.Contains("ACCESSARY") || upper.Contains("ACCESSORIES") || upper.Contains("JEWEL") ||
            upper.Contains("RING") || upper.Contains("NECKLACE") || upper.Contains("EARRING") || upper.Contains("_ACC") ||
            upper.Contains("ACC_"))
            return AlchemyItemCategory.Accessory;

        if (upper.Contains("SHIELD"))
            return AlchemyItemCategory.Shield;

        if (upper.Contains("WEAPON") || upper.Contains("WPN"))
            return AlchemyItemCategory.Weapon;

        if (upper.Contains("PROTECT") || upper.Contains("PROTECTOR") || upper.Contains("ARMOR") || upper.Contains("DEFENSE"))
            return AlchemyItemCategory.Protector;

        return null;
    }

    public static InventoryItem? FindLuckyPowder(SilkroadClient client)
    {
        // PROB_UP_A is matched as a substring of the code name, and the first stackable, non-empty
        // hit is returned in inventory order, not by slot.
        return FindByCode(client, "PROB_UP_A");
    }

    public static InventoryItem? FindLuckyMagicPowder(SilkroadClient client)
    {
        return FindByCode(client, "PROB_UP_B");
    }

    public static InventoryItem? FindLuckStone(SilkroadClient client, int degree)
    {
        return FindMagicStone(client, "MATTR_LUCK", degree);
    }

    public static InventoryItem? FindSteadyStone(SilkroadClient client, int degree)
    {
        return FindMagicStone(client, "MATTR_SOLID", degree);
    }

    public static InventoryItem? FindImmortalStone(SilkroadClient client, int degree)
    {
        return FindMagicStone(client, "MATTR_ATHANASIA", degree);
    }

    public static InventoryItem? FindAstralStone(SilkroadClient client, int degree)
    {
        return FindMagicStone(client, "MATTR_ASTRAL", degree);
    }

    public static InventoryItem? FindAttributeStone(SilkroadClient client, string group, int degree)
    {
        // Sorting by Slot makes the result the lowest-numbered slot when several stacks qualify.
        return client.CharInfo.MainInventory.GetAllItems()
            .Where(item => IsAttributeStoneForGroup(client, item, group, degree))
            .OrderBy(item => item.Slot)
            .FirstOrDefault();
    }

    public static bool IsAttributeStoneForGroup(SilkroadClient client, InventoryItem item, string group, int degree)
    {
        if (!item.IsStackable || item.Amount == 0)
            return false;

        // If game data is missing or has no record for the item, the item is rejected.
        var refItem = client.GameData?.GetRefItem(item.ItemId);
        // Same check as IsMagicStoneForGroup except that TypeID4 must be 2 here and 1 there; the
        // degree must match exactly, and the group is compared with Desc1 ignoring case.
        return refItem != null &&
               refItem.TypeID1 == 3 &&
               refItem.TypeID2 == 3 &&
               refItem.TypeID3 == 11 &&
               refItem.TypeID4 == 2 &&
               refItem.Degree == degree &&
               string.Equals(refItem.Desc1, group, StringComparison.OrdinalIgnoreCase);
    }

    public static InventoryItem? FindMagicStone(SilkroadClient client, string group, int degree)
    {
        return client.CharInfo.MainInventory.GetAllItems()
            .Where(item => IsMagicStoneForGroup(client, item, group, degree))
            .OrderBy(item => item.Slot)
            .FirstOrDefault();
    }

    public static bool IsMagicStoneForGroup(SilkroadClient client, InventoryItem item, string group, int degree)
    {
        if (!item.IsStackable || item.Amount == 0)
            return false;

        var refItem = client.GameData?.GetRefItem(item.ItemId);
        return refItem != null &&
               refItem.TypeID1 == 3 &&
               refItem.TypeID2 == 3 &&
               refItem.TypeID3 == 11 &&
               refItem.TypeID4 == 1 &&
               refItem.Degree == degree &&
               string.Equals(refItem.Desc1, group, StringComparison.OrdinalIgnoreCase);
    }

    private static InventoryItem? FindByCode(SilkroadClient client, string include, string? exclude = null)
    {
        // Without an exclude value, only the include substring is checked.
        return client.CharInfo.MainInventory.GetAllItems().FirstOrDefault(item =>
            item.IsStackable &&
            item.Amount > 0 &&
            item.CodeName.Contains(include, StringComparison.OrdinalIgnoreCase) &&
            (exclude == null || !item.CodeName.Contains(exclude, StringComparison.OrdinalIgnoreCase)));
    }
}

/// <summary>
/// A positional record, so two snapshots are equal when all eight values are equal.
/// </summary>
internal sealed record AlchemyStatSnapshot(string Code, string Label, uint Value, uint MaxValue, int Percent, bool CanFuse, string Source, bool StoneAvailable);
