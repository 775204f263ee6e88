/*
 * Sealed records hold operator requests for stall commands, queued upgrade goals and batched drop
 * tests.
 */
namespace ServerEditor.ClientlessRuntime;

/// <summary>
/// Every field but Action is nullable, so any of them may be left unset.
/// </summary>
internal sealed record StallCommand(
    string Action,
    string? Name,
    string? WelcomeMessage,
    int? StallSlot,
    int? InventorySlot,
    int? Quantity,
    decimal? Price,
    bool? Open);

internal sealed record AlchemyQueueRequest(List<AlchemyQueueGoal> Goals);

internal sealed record DropTestRequest(
    uint MobRefObjId,
    string MobName,
    int TotalSpawnCount,
    int BatchSize,
    int DelayMs);
