/*
 * Runs an enhancement loop on one equipment slot. Each pass re-reads the item and stops on
 * reaching the target level or on a missing item, elixir or reference data. It then optionally
 * fuses steady, luck, immortal and astral stones, picks a powder, sends one fuse and waits for the
 * result. Start checks the same preconditions, subscribes to the client's alchemy result event and
 * launches the loop on a worker task, while Stop cancels it and unsubscribes. HandleResult stores
 * the result flags and releases a one-slot semaphore that the loop awaits with a timeout, and
 * counters and Status are refreshed through OnStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Legacy_Clientless.Models;
using Legacy_Clientless.Network;

namespace AlchemyOnly_Clientless
{
    internal sealed class InventoryAlchemyBot
    {
        private readonly SilkroadClient _client;
        /// <summary>
        /// Recreated on each Start; cancelling it ends any pending wait or delay in the loop.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Starts empty with a maximum of one, so it acts as a single pending-result signal between
        /// HandleResult and the loop.
        /// </summary>
        private readonly SemaphoreSlim _resultSignal = new(0, 1);
        /// <summary>
        /// Written by HandleResult before the signal is released and read by the loop after the
        /// wait succeeds.
        /// </summary>
        private bool _lastSuccess;
        private bool _lastDestroyed;
        /// <summary>
        /// Stone groups found not applicable, maxed or rejected during this run; they are not
        /// checked again until the next Start clears the set.
        /// </summary>
        private readonly HashSet<string> _skipBlueStoneGroups = new(StringComparer.OrdinalIgnoreCase);

        public event Action<string>? OnLog;
        public event Action? OnStateChanged;

        public bool IsRunning { get; private set; }
        public string Status { get; private set; } = "Idle";
        public int Attempts { get; private set; }
        public int Successes { get; private set; }
        public int Failures { get; private set; }
        public int Destroys { get; private set; }

        public InventoryAlchemyBot(SilkroadClient client) { _client = client; }

        public void Start(AlchemyRunConfig config)
        {
            // A second Start while running is ignored, so only one loop and one event subscription
            // exist at a time.
            if (IsRunning) return;

            var target = _client.CharInfo.MainInventory.GetItem(config.TargetSlot);
            if (target is null || !target.IsEquip) { Log($"Cannot start: no equipment at slot {config.TargetSlot}."); return; }
            if (target.OptLevel >= config.TargetPlus) { Log($"Already at target: {target.DisplayName} +{target.OptLevel} >= +{config.TargetPlus}."); return; }
            var elixir = AlchemyOnlyInventory.FindElixir(_client, target);
            if (elixir is null) { Log($"Cannot start: no matching {AlchemyOnlyInventory.GetCategoryLabel(AlchemyOnlyInventory.GetCategory(target))} elixir in inventory."); return; }

            _cts = new CancellationTokenSource();
            // Counters and skip groups reset here, so the figures cover one run.
            Attempts = Successes = Failures = Destroys = 0;
            _skipBlueStoneGroups.Clear();
            IsRunning = true;
            Status = "Running";
            // Subscribing before the loop starts means the result of the first fuse cannot be
            // missed.
            _client.OnAlchemyResult += HandleResult;
            Notify();
            var token = _cts.Token;
            _ = Task.Run(() => Loop(config, token));
        }

        /// <summary>
        /// May be called from the loop's own task as well as from outside; the IsRunning guard
        /// makes repeated calls harmless and keeps the first reason as Status.
        /// </summary>
        public void Stop(string reason = "Stopped")
        {
            if (!IsRunning) return;
            IsRunning = false;
            Status = reason;
            _cts?.Cancel();
            _client.OnAlchemyResult -= HandleResult;
            Notify();
            Log(reason);
        }

        private async Task Loop(AlchemyRunConfig config, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && IsRunning)
                {
                    // The slot is re-read on each pass because a fuse changes the item, and an
                    // empty slot is treated as a missing or destroyed item.
                    InventoryItem? target = _client.CharInfo.MainInventory.GetItem(config.TargetSlot);
                    if (target is null) { Stop("Target item missing or destroyed."); break; }
                    if (target.OptLevel >= config.TargetPlus) { Stop($"Target reached: +{target.OptLevel}."); break; }

                    var elixir = AlchemyOnlyInventory.FindElixir(_client, target);
                    if (elixir is null) { Stop($"Missing required {AlchemyOnlyInventory.GetCategoryLabel(AlchemyOnlyInventory.GetCategory(target))} elixir. Stopping."); break; }

                    var refTarget = _client.GameData?.GetRefItem(target.ItemId);
                    if (refTarget is null) { Stop("Target ref data missing. Stopping."); break; }
                    var degree = refTarget.Degree;

                    // Stones are applied in the order steady, luck, immortal, astral, each only
                    // from its own level threshold; a false return means the helper has already
                    // called Stop.
                    var wantSteady = config.UseSteadyStone && target.OptLevel >= config.SteadyFrom;
                    if (wantSteady && !await EnsureBlueStone("Steady Stone", "MATTR_SOLID", refTarget, AlchemyOnlyInventory.FindSteadyStone(_client, degree), config.TargetSlot, ct)) break;

                    var wantLuck = config.UseLuckStone && target.OptLevel >= config.LuckFrom;
                    if (wantLuck && !await EnsureBlueStone("Luck Stone", "MATTR_LUCK", refTarget, AlchemyOnlyInventory.FindLuckStone(_client, degree), config.TargetSlot, ct)) break;

                    var wantImmortal = config.UseImmortalStone && target.OptLevel >= config.ImmortalFrom;
                    if (wantImmortal && !await EnsureBlueStone("Immortal Stone", "MATTR_ATHANASIA", refTarget, AlchemyOnlyInventory.FindImmortalStone(_client, degree), config.TargetSlot, ct)) break;

                    var wantAstral = config.UseAstralStone && target.OptLevel >= config.AstralFrom;
                    if (wantAstral && !await EnsureAstralStone(refTarget, config.TargetSlot, ct)) break;

                    InventoryItem? powder = null;
                    string? powderReason = null;
                    // Lucky Magic Powder takes precedence; at most one powder goes with each fuse,
                    // and a required powder that is missing ends the run.
                    if (config.UseLuckyMagicPowder && target.OptLevel >= config.LuckyMagicPowderFrom)
                    {
                        powder = AlchemyOnlyInventory.FindLuckyMagicPowder(_client);
                        if (powder is null) { Stop("Missing required Lucky Magic Powder. Stopping."); break; }
                        powderReason = "Lucky Magic Powder";
                    }
                    else if (config.UseLuckyPowder && target.OptLevel >= config.LuckyPowderFrom)
                    {
                        powder = AlchemyOnlyInventory.FindLuckyPowder(_client);
                        if (powder is null) { Stop("Missing required Lucky Powder. Stopping."); break; }
                        powderReason = "Lucky Powder";
                    }

                    // Clears any leftover release so the wait below is satisfied only by a result
                    // arriving after this send.
                    Drain(_resultSignal);
                    Attempts++;
                    Status = $"Fusing +{target.OptLevel} -> +{target.OptLevel + 1}";
                    Notify();
                    Log($"Attempt #{Attempts}: {target.DisplayName} +{target.OptLevel}, elixir slot {elixir.Slot}{(powder is not null ? $", {powderReason} slot {powder.Slot}" : "")}");
                    _client.SendAlchemyFuse(config.TargetSlot, elixir.Slot, powder?.Slot);

                    // Waits up to 15 seconds; no result within that time stops the run.
                    var got = await _resultSignal.WaitAsync(15000, ct);
                    if (!got) { Stop("Alchemy timeout. Stopping."); break; }
                    if (_lastDestroyed) { Destroys++; Stop("Item destroyed. Stopping."); break; }

                    var updatedTarget = _client.CharInfo.MainInventory.GetItem(config.TargetSlot);
                    // If the slot reads empty after a result that did not destroy the item, the
                    // pre-fuse level is logged instead.
                    var updatedPlus = updatedTarget?.OptLevel ?? target.OptLevel;
                    if (_lastSuccess) { Successes++; Log($"SUCCESS: {target.DisplayName} is now +{updatedPlus} ({Successes}/{Attempts})."); }
                    else { Failures++; Log($"FAILED: {target.DisplayName} remains +{updatedPlus} ({Failures} failures / {Attempts} attempts). "); }
                    Notify();
                    await Task.Delay(config.DelayMs, ct);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Returns true to let the enhancement go ahead, whether the stone was fused, skipped or
        /// rejected, and returns false only after calling Stop.
        /// </summary>
        private async Task<bool> EnsureBlueStone(string name, string group, Legacy_Clientless.GameData.RefObjItem refItem, InventoryItem? stone, byte targetSlot, CancellationToken ct)
        {
            var targetForGate = _client.CharInfo.MainInventory.GetItem(targetSlot);
            if (targetForGate is null) { Stop("Target item missing or destroyed."); return false; }

            // Groups already settled during this run skip the stat read entirely.
            if (_skipBlueStoneGroups.Contains(group)) return true;

            var currentGate = AlchemyStatResolver.ReadBlue(_client, targetForGate, refItem, group);
            if (currentGate is null)
            {
                Log($"Skipping {name}: {group} is not applicable to D{refItem.Degree} {targetForGate.DisplayName}.");
                _skipBlueStoneGroups.Add(group);
                return true;
            }
            // Any value of one or more counts as present, except astral, which EnsureAstralStone
            // raises up to the immortal value; a maxed value is remembered in the skip set, while
            // a partial value is only logged and checked again on the next attempt.
            if (currentGate.Value >= 1 && (group != "MATTR_ASTRAL" || currentGate.Value >= currentGate.MaxValue))
            {
                if (currentGate.Value >= currentGate.MaxValue) { _skipBlueStoneGroups.Add(group); Log($"Skipping {name}: already maxed ({currentGate.Value}/{currentGate.MaxValue})."); }
                else Log($"Skipping {name}: already present ({currentGate.Value}/{currentGate.MaxValue}).");
                return true;
            }

            if (stone is null) { Stop($"Missing required {name}. Stopping."); return false; }
            // Checks the found stone against the group and the item's degree before anything is
            // sent.
            if (!AlchemyOnlyInventory.IsMagicStoneForGroup(_client, stone, group, refItem.Degree)) { Stop($"Safety stop: selected {name} does not match {group} D{refItem.Degree}."); return false; }

            Drain(_resultSignal);
            Log($"Fusing {name}: stone slot {stone.Slot} -> item slot {targetSlot}");
            _client.SendMagicStoneFuse(targetSlot, stone.Slot);
            var got = await _resultSignal.WaitAsync(10000, ct);
            if (!got) { Stop($"{name} timeout. Stopping."); return false; }
            // A rejected stone fuse is not retried during this run; the group joins the skip set
            // and the enhancement goes ahead.
            if (!_lastSuccess)
            {
                Log($"{name} fuse was rejected by the server; assuming it is already present or not further fuseable. Continuing.");
                _skipBlueStoneGroups.Add(group);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Adds an astral stone only while the item's immortal value exceeds its astral value:
        /// immortal 3 with astral 1 leads to a fuse, while 2 with 2 skips it. Missing reference
        /// data skips without touching the skip set, so the check repeats on each attempt.
        /// </summary>
        private async Task<bool> EnsureAstralStone(Legacy_Clientless.GameData.RefObjItem refItem, byte targetSlot, CancellationToken ct)
        {
            var targetForGate = _client.CharInfo.MainInventory.GetItem(targetSlot);
            if (targetForGate is null) { Stop("Target item missing or destroyed."); return false; }

            var immortalGate = AlchemyStatResolver.ReadBlue(_client, targetForGate, refItem, "MATTR_ATHANASIA");
            var astralGate = AlchemyStatResolver.ReadBlue(_client, targetForGate, refItem, "MATTR_ASTRAL");
            if (immortalGate is null || astralGate is null)
            {
                Log($"Skipping Astral Stone: astral/immortal ref data missing for D{refItem.Degree}.");
                return true;
            }
            if (immortalGate.Value <= astralGate.Value)
            {
                Log($"Skipping Astral Stone: Astral {astralGate.Value}, Immortal {immortalGate.Value}.");
                return true;
            }

            return await EnsureBlueStone("Astral Stone", "MATTR_ASTRAL", refItem, AlchemyOnlyInventory.FindAstralStone(_client, refItem.Degree), targetSlot, ct);
        }

        /// <summary>
        /// Releasing only when the count is zero keeps the semaphore within its maximum of one, so
        /// duplicate results collapse into one signal.
        /// </summary>
        private void HandleResult(bool success, bool destroyed, byte slot)
        {
            _lastSuccess = success;
            _lastDestroyed = destroyed;
            if (_resultSignal.CurrentCount == 0) _resultSignal.Release();
        }

        /// <summary>
        /// Takes from the semaphore without blocking until its count is zero.
        /// </summary>
        private static void Drain(SemaphoreSlim signal) { while (signal.CurrentCount > 0) signal.Wait(0); }
        private void Log(string message) => OnLog?.Invoke($"[Alchemy] {message}");
        private void Notify() => OnStateChanged?.Invoke();
    }

    /// <summary>
    /// Each From value is compared with the item's current plus level, so with SteadyFrom 5 steady
    /// stones are used from +5 on. DelayMs is the pause after each attempt.
    /// </summary>
    internal sealed class AlchemyRunConfig
    {
        public byte TargetSlot { get; set; }
        public byte TargetPlus { get; set; }
        public bool UseLuckyPowder { get; set; }
        public bool UseLuckyMagicPowder { get; set; }
        public bool UseLuckStone { get; set; }
        public bool UseSteadyStone { get; set; }
        public bool UseImmortalStone { get; set; }
        public bool UseAstralStone { get; set; }
        public byte LuckyPowderFrom { get; set; }
        public byte LuckyMagicPowderFrom { get; set; }
        public byte LuckFrom { get; set; }
        public byte SteadyFrom { get; set; }
        public byte ImmortalFrom { get; set; }
        public byte AstralFrom { get; set; }
        public int DelayMs { get; set; } = 1500;
    }
}
