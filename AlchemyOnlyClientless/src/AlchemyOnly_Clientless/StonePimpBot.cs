/*
 * Raises one white or blue stat on an equipment slot by fusing matching stones until the value
 * reaches a target share of its cap. Start refuses items that are missing, not applicable, maxed
 * or already at target, then subscribes to alchemy results and runs the loop on a worker task.
 * Each pass re-reads the stat through AlchemyStatResolver, checks the found stone against the
 * group and degree, sends one fuse and waits on a one-slot semaphore that HandleResult releases.
 * Failed fuses do not end the run; a timeout, a missing item or stone, a stone mismatch, the
 * target or the cap does.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Legacy_Clientless.Models;
using Legacy_Clientless.Network;

namespace AlchemyOnly_Clientless
{
    internal sealed class StonePimpBot
    {
        private readonly SilkroadClient _client;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Starts empty with a maximum of one, and serves as the signal that one fuse result has
        /// arrived.
        /// </summary>
        private readonly SemaphoreSlim _resultSignal = new(0, 1);
        private bool _lastSuccess;

        public event Action<string>? OnLog;
        public event Action? OnStateChanged;

        public bool IsRunning { get; private set; }
        public string Status { get; private set; } = "Idle";
        public int Attempts { get; private set; }

        public StonePimpBot(SilkroadClient client) { _client = client; }

        public void Start(StoneRunConfig config)
        {
            if (IsRunning) return;
            var target = _client.CharInfo.MainInventory.GetItem(config.TargetSlot);
            if (target is null || !target.IsEquip) { Log("Cannot start: no equipment selected."); return; }
            var current = AlchemyStatResolver.Read(_client, target, config);
            if (current is null) { Log($"Cannot start: {config.Group} is not applicable."); return; }
            if (current.Value >= current.MaxValue) { Log($"Already maxed: {config.Group} {current.Value}/{current.MaxValue} ({current.Percent}%). Not starting."); return; }
            // The target is a rounded share of the cap, so a low TargetPercent can already be met.
            if (current.Value >= GetTarget(target, config)) { Log("Already at target. Not starting."); return; }
            _cts = new CancellationTokenSource();
            Attempts = 0;
            IsRunning = true;
            Status = "Running";
            _client.OnAlchemyResult += HandleResult;
            Notify();
            var token = _cts.Token;
            _ = Task.Run(() => Loop(config, token));
        }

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

        private async Task Loop(StoneRunConfig config, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && IsRunning)
                {
                    var item = _client.CharInfo.MainInventory.GetItem(config.TargetSlot);
                    if (item is null) { Stop("Target item missing."); break; }
                    // Each of these calls reads the stat afresh from the current item data.
                    var current = GetCurrent(item, config);
                    var target = GetTarget(item, config);
                    var max = GetMax(item, config);
                    int currentPct = max > 0 ? (int)Math.Round(current * 100.0 / max) : 0;
                    int targetPct = max > 0 ? (int)Math.Round(target * 100.0 / max) : 0;
                    // The percentages above guard against a zero cap themselves, so this check can
                    // come after them.
                    if (max == 0) { Stop($"Stat {config.Group} is not applicable."); break; }
                    if (current >= max) { Stop($"Already maxed: {current}/{max} ({currentPct}%)."); break; }
                    if (current >= target) { Stop($"Target reached: {current}/{max} ({currentPct}%, target {targetPct}%)."); break; }

                    var refItem = _client.GameData?.GetRefItem(item.ItemId);
                    // Without reference data the degree falls back to 0 for the stone search and
                    // the match checks.
                    var degree = refItem?.Degree ?? 0;
                    var stone = config.Kind == StoneKind.White
                        ? AlchemyOnlyInventory.FindAttributeStone(_client, config.Group, degree)
                        : AlchemyOnlyInventory.FindMagicStone(_client, config.Group, degree);
                    if (stone is null) { Stop($"Missing required stone for {config.Group}. Stopping."); break; }
                    // White and blue stones use separate match checks; a found stone that fails
                    // its check stops the run before anything is sent.
                    if (config.Kind == StoneKind.White && !AlchemyOnlyInventory.IsAttributeStoneForGroup(_client, stone, config.Group, degree)) { Stop($"Safety stop: selected stone '{stone.DisplayName}' does not match {config.Group}."); break; }
                    if (config.Kind == StoneKind.Blue && !AlchemyOnlyInventory.IsMagicStoneForGroup(_client, stone, config.Group, degree)) { Stop($"Safety stop: selected stone '{stone.DisplayName}' does not match {config.Group} D{degree}."); break; }

                    // Discards any stale release so the wait counts only a result for this fuse.
                    Drain(_resultSignal);
                    Attempts++;
                    Status = $"Fusing {config.Group}";
                    Notify();
                    Log($"Attempt #{Attempts}: {config.Group}, current {current}/{max} ({currentPct}%), target {target}/{max} ({targetPct}%), stone slot {stone.Slot}");
                    if (config.Kind == StoneKind.White) _client.SendAttributeStoneFuse(config.TargetSlot, stone.Slot);
                    else _client.SendMagicStoneFuse(config.TargetSlot, stone.Slot);

                    var got = await _resultSignal.WaitAsync(10000, ct);
                    if (!got) { Stop("Stone fuse timeout. Stopping."); break; }
                    // A failed fuse is only logged; the next pass reads the stat again and retries
                    // with the next stone found.
                    if (!_lastSuccess) Log("Stone fuse failed; continuing while stones remain.");
                    await Task.Delay(config.DelayMs, ct);
                }
            }
            catch (OperationCanceledException) { }
        }

        public uint GetCurrent(InventoryItem item, StoneRunConfig config) => AlchemyStatResolver.Read(_client, item, config)?.Value ?? 0;
        /// <summary>
        /// For example, a cap of 31 with TargetPercent 80 gives 24.8, which rounds to 25; the
        /// percent is first clamped to 0..100, so 150 acts as 100.
        /// </summary>
        public uint GetTarget(InventoryItem item, StoneRunConfig config)
        {
            var max = GetMax(item, config);
            return (uint)Math.Round(max * Math.Clamp(config.TargetPercent, 0, 100) / 100.0);
        }
        public uint GetMax(InventoryItem item, StoneRunConfig config) => AlchemyStatResolver.Read(_client, item, config)?.MaxValue ?? 0;

        private void HandleResult(bool success, bool destroyed, byte slot)
        {
            _lastSuccess = success;
            // Releasing only at a count of zero keeps the semaphore within its maximum of one.
            if (_resultSignal.CurrentCount == 0) _resultSignal.Release();
        }
        private static void Drain(SemaphoreSlim signal) { while (signal.CurrentCount > 0) signal.Wait(0); }
        private void Log(string message) => OnLog?.Invoke($"[Stats] {message}");
        private void Notify() => OnStateChanged?.Invoke();
    }

    internal sealed class StoneRunConfig
    {
        public byte TargetSlot { get; set; }
        public StoneKind Kind { get; set; }
        public string Group { get; set; } = string.Empty;
        /// <summary>
        /// The default of 100 keeps the loop going until the cap is reached.
        /// </summary>
        public int TargetPercent { get; set; } = 100;
        public int DelayMs { get; set; } = 500;
    }
}
