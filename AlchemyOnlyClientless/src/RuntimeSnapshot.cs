/// <summary>
/// Immutable records with value equality hold session snapshots: the character's level, position,
/// health, mana and gold, the entities seen nearby, and inventory items.
/// </summary>
internal sealed record RuntimeCharacter(string Name, byte Level, ushort RegionId, float X, float Y, float Z, float WorldX, float WorldY, int HP, int MaxHP, int MP, int MaxMP, ulong Gold);
/// <summary>
/// Entities use the same region-plus-coordinates layout as the character, with UniqueId and
/// RefObjId kept as separate fields.
/// </summary>
internal sealed record RuntimeNearbyEntity(uint UniqueId, uint RefObjId, string Type, string Name, ushort RegionId, float X, float Y, float Z, float WorldX, float WorldY);
/// <summary>
/// Each item keeps its flat Slot alongside its Page and PageSlot placement.
/// </summary>
internal sealed record RuntimeInventoryItem(int Slot, int Page, int PageSlot, uint ItemId, string CodeName, string Name, string IconUrl, int Amount, RuntimeItemStats Stats);
/// <summary>
/// Everything the worker reports about the running session at one moment; Ready is false only in
/// the first snapshot.
/// </summary>
internal sealed record RuntimeSnapshot(RuntimeCharacter Character, List<RuntimeInventoryItem> Inventory, List<RuntimeNearbyEntity> Nearby, bool Ready, RuntimeDropTestState? DropTest);
