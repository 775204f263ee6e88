/*
 * The played character as the agent describes it, and its inventory. The inventory is written by
 * the client's receive task and read by the bots and the worker at the same time, so every access
 * takes its lock.
 */
namespace Legacy_Clientless.Models
{
    public class CharInfo
    {
        public string Name { get; set; } = string.Empty;
        public byte Level { get; set; }
        public uint UniqueId { get; set; }
        public ushort RegionId { get; set; }
        public float PosX { get; set; }
        public float PosY { get; set; }
        public float PosZ { get; set; }
        public int HP { get; set; }
        public int MaxHP { get; set; }
        public int MP { get; set; }
        public int MaxMP { get; set; }
        public ulong Gold { get; set; }
        public Inventory MainInventory { get; } = new();
    }

    public class Inventory
    {
        private readonly Dictionary<byte, InventoryItem> _items = new();

        /// <summary>
        /// A copy of the items, ordered by slot.
        /// </summary>
        public List<InventoryItem> GetAllItems()
        {
            lock (_items)
            {
                return _items.Values.OrderBy(item => item.Slot).ToList();
            }
        }

        public InventoryItem? GetItem(byte slot)
        {
            lock (_items)
            {
                return _items.GetValueOrDefault(slot);
            }
        }

        public void SetItem(InventoryItem item)
        {
            lock (_items)
            {
                _items[item.Slot] = item;
            }
        }

        public void RemoveItem(byte slot)
        {
            lock (_items)
            {
                _items.Remove(slot);
            }
        }

        public void Clear()
        {
            lock (_items)
            {
                _items.Clear();
            }
        }
    }

    public class InventoryItem
    {
        public byte Slot { get; set; }
        public uint ItemId { get; set; }
        public string CodeName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public byte TypeID3 { get; set; }
        /// <summary>
        /// TypeID2 1: equipment, with plus, variance, durability and options.
        /// </summary>
        public bool IsEquip { get; set; }
        /// <summary>
        /// TypeID2 3: a stack with an amount.
        /// </summary>
        public bool IsStackable { get; set; }
        public ushort Amount { get; set; }
        public byte OptLevel { get; set; }
        /// <summary>
        /// The white stats, five bits each; MagicStoneBot.ResolveVarianceSlot names the slot.
        /// </summary>
        public ulong Variance { get; set; }
        public uint Durability { get; set; }
        public List<ItemMagicOption> MagicOptions { get; set; } = new();
        public List<ItemBindingOption> BindingOptions { get; set; } = new();
    }

    public class ItemMagicOption
    {
        public uint Id { get; set; }
        public uint Value { get; set; }
    }

    public class ItemBindingOption
    {
        public byte BindType { get; set; }
        public byte Slot { get; set; }
        public uint Id { get; set; }
        public uint Value { get; set; }
    }
}
