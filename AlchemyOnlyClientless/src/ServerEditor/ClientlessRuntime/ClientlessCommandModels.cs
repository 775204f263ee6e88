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

/// <summary>
/// One upgrade goal of the queue. Mode "plus" raises the plus level to TargetPlus with the chosen
/// powders and stones, each from its From level on; "white" and "blue" raise StatGroup to
/// TargetPercent of its cap. MaxAttempts, where positive, limits the goal's fuses.
/// </summary>
internal sealed record AlchemyQueueGoal(
    int TargetSlot,
    string Mode,
    string? TargetItemName,
    int? TargetPlus,
    bool UseLuckyPowder,
    bool UseLuckyMagicPowder,
    bool UseLuckStone,
    bool UseSteadyStone,
    bool UseImmortalStone,
    bool UseAstralStone,
    int LuckyPowderFrom,
    int LuckyMagicPowderFrom,
    int LuckFrom,
    int SteadyFrom,
    int ImmortalFrom,
    int AstralFrom,
    int DelayMs,
    int? MaxAttempts,
    string? StatGroup,
    string? StatLabel,
    int? TargetPercent);

internal sealed record DropTestRequest(
    uint MobRefObjId,
    string MobName,
    int TotalSpawnCount,
    int BatchSize,
    int DelayMs);
