/// <summary>
/// Immutable snapshot of a recorded item drop.
/// </summary>
internal sealed record RuntimeDropEntry(uint RefObjId, string ItemName, string CodeName, int Quantity);
