/*
 * Immutable records describe an item on a running server and a drop test; item stats hold basic
 * stats, bonus stats and bound options as lists, and the drop-test state holds spawn settings,
 * counters and collected drops.
 */
using System.Collections.Generic;

namespace ClientlessEditorWebUi.Services;

/// <summary>
/// Each nullable header field can be absent on its own, while the lists are always passed; record
/// equality compares those lists by reference, not by content.
/// </summary>
internal sealed record RuntimeItemStats(
    byte? OptLevel,
    uint? Durability,
    int? Degree,
    string? Rarity,
    string? VarianceHex,
    List<RuntimeStat> WhiteStats,
    List<RuntimeStat> Blues,
    List<RuntimeBindingOption> BindingOptions);

internal sealed record RuntimeStat(
    string Code,
    string Label,
    uint Value,
    uint MaxValue,
    int Percent,
    bool CanFuse,
    string Source,
    bool StoneAvailable);

internal sealed record RuntimeBindingOption(string Type, byte Slot, uint Id, uint Value);

internal sealed record RuntimeDropTestState(
    bool IsRunning,
    uint MobRefObjId,
    string? MobName,
    int TotalSpawnCount,
    int BatchSize,
    int DelayMs,
    int SpawnedSoFar,
    int TotalDrops,
    string? StatusMessage,
    List<RuntimeDropEntry> Drops);
