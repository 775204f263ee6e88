/*
 * Runs a drop test: Start checks that the client is in game and that a mob and a positive count
 * are set, turns on the client's drop-test mode, subscribes HandleItemSpawned and runs SpawnLoop
 * on a thread-pool task. SpawnLoop sends spawn commands in batches until the total is reached or
 * Stop cancels it, then waits three seconds for late drops; its finally block always turns the
 * mode off and unsubscribes. HandleItemSpawned is raised by the client and counts item entities
 * per RefObjId under a lock, while callers read copies through GetDrops and GetResultsText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Legacy_Clientless.GameData;
using Legacy_Clientless.Models;
using Legacy_Clientless.Network;

namespace Legacy_Clientless.Bot
{
    /// <summary>
    /// Drop rate testing tool that repeatedly spawns a target monster via GM command
    /// and records any item drops observed from the server.
    /// </summary>
    public class DropTestBot
    {
        /// <summary>
        /// Set by Start and used by SpawnLoop, Stop and the finally block for cleanup; they stay
        /// assigned after a run ends.
        /// </summary>
        private SilkroadClient? _client;
        private CancellationTokenSource? _cts;
        private Task? _botTask;

        // Drop tracking
        private readonly Dictionary<uint, DropEntry> _drops = new();
        /// <summary>
        /// Guards _drops, because the client raises HandleItemSpawned while GetDrops, ClearDrops
        /// and GetResultsText read or clear the table.
        /// </summary>
        private readonly object _dropsLock = new();
        /// <summary>
        /// Incremented with Interlocked in HandleItemSpawned and exposed through TotalDrops.
        /// </summary>
        private int _totalDrops;

        // Configuration
        public uint MobRefObjId { get; set; }
        public string MobName { get; set; } = "";
        public int TotalSpawnCount { get; set; } = 100;
        /// <summary>
        /// Upper bound of the count sent in one spawn command; the final batch is cut down to
        /// whatever remains.
        /// </summary>
        public ushort BatchSize { get; set; } = 50;
        public int DelayMs { get; set; } = 500;

        // State
        public bool IsRunning { get; private set; }
        public int SpawnedSoFar { get; private set; }
        public int TotalDrops => _totalDrops;
        public string StatusMessage { get; private set; } = "Idle";

        // Events
        public event Action? OnStateChanged;       // Start/stop/progress
        public event Action? OnDropsChanged;       // Drop table changed
        public event Action<string>? OnLog;        // Log messages

        /// <summary>
        /// Gets a snapshot of all recorded drops sorted by quantity descending.
        /// </summary>
        public List<DropEntry> GetDrops()
        {
            lock (_dropsLock)
            {
                // ToList builds a new list while the lock is held, but its items are the same
                // DropEntry objects, so their Quantity can still rise after the list is returned.
                return _drops.Values.OrderByDescending(d => d.Quantity).ToList();
            }
        }

        /// <summary>
        /// Starts the drop test: enables drop tracking on SilkroadClient,
        /// then sends GM spawn commands in batches.
        /// </summary>
        public void Start(SilkroadClient client)
        {
            // A second Start while a run is active is ignored, so only one SpawnLoop runs at a
            // time.
            if (IsRunning) return;
            if (client.State != ClientState.InGame)
            {
                OnLog?.Invoke("Cannot start: not in game.");
                return;
            }
            if (MobRefObjId == 0)
            {
                OnLog?.Invoke("Cannot start: no mob selected.");
                return;
            }
            if (TotalSpawnCount <= 0)
            {
                OnLog?.Invoke("Cannot start: total spawn count must be > 0.");
                return;
            }

            // A stopped run's finally block may still be pending; waiting for it keeps it from
            // switching off the mode and handler of this run.
            _botTask?.Wait();
            _client = client;
            _cts = new CancellationTokenSource();
            // Counters are reset here but _drops is not, so drops add up across runs until
            // ClearDrops is called.
            IsRunning = true;
            SpawnedSoFar = 0;
            _totalDrops = 0;

            // Enable drop test mode on the client
            _client.DropTestActive = true;
            // Subscribing before the loop starts means drops from the first batch are counted.
            _client.OnDropTestItemSpawned += HandleItemSpawned;

            StatusMessage = "Starting...";
            OnStateChanged?.Invoke();
            OnLog?.Invoke($"Drop test started: Mob={MobName} (ID={MobRefObjId}), Total={TotalSpawnCount}, Batch={BatchSize}, Delay={DelayMs}ms");

            _botTask = Task.Run(() => SpawnLoop(_cts.Token));
        }

        /// <summary>
        /// Stops the drop test and unsubscribes from events.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning) return;

            // Cancelling ends SpawnLoop's Task.Delay early; its finally block then unsubscribes
            // again (removing an absent handler does nothing) and replaces this status with its
            // Complete message.
            _cts?.Cancel();
            IsRunning = false;

            if (_client != null)
            {
                _client.DropTestActive = false;
                _client.OnDropTestItemSpawned -= HandleItemSpawned;
            }

            StatusMessage = "Stopped";
            OnStateChanged?.Invoke();
            OnLog?.Invoke($"Drop test stopped. Spawned: {SpawnedSoFar}/{TotalSpawnCount}, Total drops: {TotalDrops}");
        }

        /// <summary>
        /// Clears all recorded drops.
        /// </summary>
        public void ClearDrops()
        {
            lock (_dropsLock)
            {
                _drops.Clear();
            }
            // Reset outside the lock, so a drop arriving at the same moment may be counted after
            // the table was cleared.
            _totalDrops = 0;
            OnDropsChanged?.Invoke();
        }

        /// <summary>
        /// Gets formatted results text for clipboard copy.
        /// </summary>
        public string GetResultsText()
        {
            var drops = GetDrops();
            if (drops.Count == 0) return "No drops recorded.";

            var sb = new StringBuilder();
            sb.AppendLine($"Drop Test Results — {MobName} (ID={MobRefObjId})");
            sb.AppendLine($"Total Mobs Spawned: {SpawnedSoFar}");
            sb.AppendLine($"Total Item Drops: {TotalDrops}");
            sb.AppendLine(new string('-', 80));
            sb.AppendLine($"{"Item Name",-35} {"CodeName",-30} {"RefObjId",10} {"Qty",6} {"Drop%",8}");
            sb.AppendLine(new string('-', 80));
            foreach (var d in drops)
            {
                // Quantity divided by mobs spawned: 7 drops over 120 spawns gives 5.83%. An item
                // that drops more than once per mob can go above 100%.
                string pct = SpawnedSoFar > 0 ? ((d.Quantity * 100.0) / SpawnedSoFar).ToString("F2") + "%" : "N/A";
                sb.AppendLine($"{d.ItemName,-35} {d.CodeName,-30} {d.RefObjId,10} {d.Quantity,6} {pct,8}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Main bot loop: sends GM spawn commands in batches with delays.
        /// </summary>
        private async Task SpawnLoop(CancellationToken ct)
        {
            try
            {
                int remaining = TotalSpawnCount;

                while (remaining > 0 && !ct.IsCancellationRequested)
                {
                    // With TotalSpawnCount 120 and BatchSize 50, the batches are 50, 50 and 20.
                    ushort batchCount = (ushort)Math.Min(BatchSize, remaining);
                    _client!.SendGMSpawnMob(MobRefObjId, batchCount);
                    SpawnedSoFar += batchCount;
                    remaining -= batchCount;

                    StatusMessage = $"Spawned: {SpawnedSoFar}/{TotalSpawnCount} | Drops: {TotalDrops}";
                    OnStateChanged?.Invoke();

                    // The delay comes only between batches, so the three-second wait follows the
                    // last command directly.
                    if (remaining > 0)
                    {
                        await Task.Delay(DelayMs, ct);
                    }
                }

                // Wait a bit more for last drops to arrive
                if (!ct.IsCancellationRequested)
                {
                    StatusMessage = $"Waiting for drops... ({SpawnedSoFar}/{TotalSpawnCount} spawned, {TotalDrops} drops)";
                    OnStateChanged?.Invoke();
                    OnLog?.Invoke("All spawn commands sent. Waiting 3s for remaining drops...");
                    // The token lets Stop end this wait early.
                    await Task.Delay(3000, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"Drop test error: {ex.Message}");
            }
            finally
            {
                // Runs on completion, cancellation or error, so drop-test mode is always switched
                // off and the handler removed.
                IsRunning = false;
                if (_client != null)
                {
                    _client.DropTestActive = false;
                    _client.OnDropTestItemSpawned -= HandleItemSpawned;
                }
                StatusMessage = $"Complete: {SpawnedSoFar} mobs, {TotalDrops} drops";
                OnStateChanged?.Invoke();
                OnLog?.Invoke($"Drop test complete. {SpawnedSoFar} mobs spawned, {TotalDrops} total item drops, {GetDrops().Count} unique items.");
            }
        }

        /// <summary>
        /// Handles item entity spawn events from SilkroadClient.
        /// Records drops in the drop table.
        /// </summary>
        private void HandleItemSpawned(SpawnedEntity entity)
        {
            // Only item entities count; any other spawned entity is ignored.
            if (entity.Type != EntityType.Drop) return;

            uint refObjId = entity.RefObjId;
            string name = entity.Name ?? "Unknown";
            // Without a reference record, the code name falls back to ID_ plus the numeric id, for
            // example ID_1234.
            string codeName = entity.Record?.CodeName ?? $"ID_{refObjId}";

            lock (_dropsLock)
            {
                // Keyed by RefObjId; the first name and code name seen for an id are kept.
                if (_drops.TryGetValue(refObjId, out var existing))
                {
                    existing.Quantity++;
                }
                else
                {
                    _drops[refObjId] = new DropEntry
                    {
                        RefObjId = refObjId,
                        ItemName = name,
                        CodeName = codeName,
                        Quantity = 1
                    };
                }
            }

            // No change event is raised here; the UI picks up new counts through the progress
            // updates in SpawnLoop.
            Interlocked.Increment(ref _totalDrops);

            // Don't invoke event here — it's too frequent.
        }
    }

    /// <summary>
    /// A single drop entry recording how many times an item was dropped.
    /// </summary>
    public class DropEntry
    {
        /// <summary>
        /// Quantity is changed only while _dropsLock is held.
        /// </summary>
        public uint RefObjId { get; set; }
        public string ItemName { get; set; } = "";
        public string CodeName { get; set; } = "";
        public int Quantity { get; set; }
    }
}
