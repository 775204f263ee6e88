/*
 * RunAsync dispatches each input line to a handler, and Emit serializes every result as a one-line
 * event under a lock, because callbacks from the client, the bots and background tasks write at
 * the same time. StartAsync must run first: it creates the client and its three bots, hooks their
 * events, optionally loads reference tables from the archive, and connects. Most other handlers
 * refuse to act until then. Client updates feed a throttled snapshot of character, inventory and
 * nearby entities. Stall packets are built by reflection over the client library, while the
 * alchemy queue and drop test run on background tasks.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Legacy_Clientless.Bot;
using Legacy_Clientless.GameData;
using Legacy_Clientless.GameData.PK2;
using Legacy_Clientless.Models;
using Legacy_Clientless.Network;
using AlchemyOnly_Clientless;

await new ClientlessRuntimeWorker().RunAsync();

/// <summary>
/// Holds all runtime state for one worker process. Only one client exists at a time, and Stop
/// clears it so that start can be sent again.
/// </summary>
internal sealed class ClientlessRuntimeWorker
{
    /// <summary>
    /// Stat groups probed for white stats on every inventory item, in this order. Groups for which
    /// the resolver returns null are left out of the snapshot, so a group that does not apply only
    /// costs a lookup.
    /// </summary>
    private static readonly string[] KnownWhiteStatGroups =
    [
        "NATTR_DUR", "NATTR_PASTR", "NATTR_MAINT", "NATTR_HR", "NATTR_PA", "NATTR_MA",
        "NATTR_CRITICAL", "NATTR_PDSTR", "NATTR_MDINT", "NATTR_PD", "NATTR_MD",
        "NATTR_ER", "NATTR_BR", "NATTR_PAR", "NATTR_MAR"
    ];

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading of commands. Nulls
    /// are dropped on output, and unindented output keeps each event on a single line, which the
    /// line-based protocol depends on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// Serializes writes to standard output. Events arrive from the input loop, client callbacks,
    /// bot callbacks and snapshot tasks at the same time.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Maps a reference item id to a web image path, filled from the archive's item text files. It
    /// stays empty unless start was given an archive path, and then every icon is null.
    /// </summary>
    private Dictionary<uint, string> _itemIcons = new();
    /// <summary>
    /// Keyed by "TypeID3:TypeID4" text with case-insensitive lookup. Each set holds the MATTR_
    /// groups that the assignment tables allow for that item class.
    /// </summary>
    private Dictionary<string, HashSet<string>> _magicOptionAssignments = new(StringComparer.OrdinalIgnoreCase);
    private SilkroadClient? _client;
    private InventoryAlchemyBot? _alchemyBot;
    private StonePimpBot? _stoneBot;
    private DropTestBot? _dropTestBot;
    private CancellationTokenSource? _alchemyQueueCts;
    /// <summary>
    /// Replaced with a fresh source on each start and cancelled by Stop.
    /// </summary>
    private CancellationTokenSource _shutdown = new();
    private StartRequest? _request;
    private GameReferenceManager? _gameData;
    /// <summary>
    /// False until the first snapshot has been built. CreateSnapshot reads it before EmitSnapshot
    /// sets it, so the first snapshot reports false and every later one reports true.
    /// </summary>
    private bool _readySnapshotSent;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked, so at most one delayed snapshot task is
    /// pending.
    /// </summary>
    private int _snapshotQueued;
    /// <summary>
    /// UTC time of the last emitted snapshot. MinValue makes the first queued snapshot go out
    /// without delay.
    /// </summary>
    private DateTime _lastSnapshotAt = DateTime.MinValue;

    /// <summary>
    /// Processes commands until standard input closes, then stops the runtime. Each line is a JSON
    /// command with a type and a payload. The payload is deserialized into the matching request
    /// type, and a null result throws. Unknown types are ignored without any reply.
    /// </summary>
    public async Task RunAsync()
    {
        // Ctrl+C becomes a normal stop. Setting Cancel keeps the process alive, so the loop keeps
        // reading while the client is disconnected.
        Console.CancelKeyPress += (_, args) =>
        {
            args.Cancel = true;
            Stop();
        };

        // ReadLineAsync returns null at end of input, which ends the loop. Closing the input pipe
        // is therefore enough to shut the worker down.
        while (await Console.In.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Any failure becomes an error event and the loop continues with the next line. This
            // covers malformed JSON, validation errors and exceptions thrown by handlers.
            try
            {
                var command = JsonSerializer.Deserialize<WorkerCommand>(line, JsonOptions);
                if (command?.Type == "start")
                {
                    var request = JsonSerializer.Deserialize<StartRequest>(command.Payload, JsonOptions);
                    if (request is null) throw new InvalidOperationException("Missing start payload.");
                    // Awaited, so later commands wait until archive data has loaded and the
                    // connection has been started.
                    await StartAsync(request);
                }
                else if (command?.Type == "stop")
                {
                    Stop();
                }
                else if (command?.Type == "move")
                {
                    var request = JsonSerializer.Deserialize<MoveRequest>(command.Payload, JsonOptions);
                    if (request is null) throw new InvalidOperationException("Missing move payload.");
                    Move(request);
                }
                else if (command?.Type == "chat")
                {
                    var request = JsonSerializer.Deserialize<ChatRequest>(command.Payload, JsonOptions);
                    if (request is null) throw new InvalidOperationException("Missing chat payload.");
                    SendChat(request);
                }
                else if (command?.Type == "stall")
                {
                    var request = JsonSerializer.Deserialize<StallCommand>(command.Payload, JsonOptions);
                    if (request is null) throw new InvalidOperationException("Missing stall payload.");
                    SendStallCommand(request);
                }
                else if (command?.Type == "alchemyStart")
                {
                    var request = JsonSerializer.Deserialize<AlchemyQueueRequest>(command.Payload, JsonOptions);
                    if (request is null) throw new InvalidOperationException("Missing alchemy payload.");
                    StartAlchemyQueue(request);
                }
                else if (command?.Type == "alchemyStop")
                {
                    StopAlchemyQueue("Alchemy Queue stopped.");
                }
                else if (command?.Type == "dropTestStart")
                {
                    var request = JsonSerializer.Deserialize<DropTestRequest>(command.Payload, JsonOptions);
                    if (request is null) throw new InvalidOperationException("Missing droptest payload.");
                    StartDropTest(request);
                }
                else if (command?.Type == "dropTestStop")
                {
                    StopDropTest();
                }
            }
            catch (Exception ex)
            {
                Emit("error", new { message = ex.Message });
            }
        }

        // Reached only after input ends. Stop also handles the case where nothing was ever
        // started, because every reference it touches is null-checked.
        Stop();
    }

    /// <summary>
    /// Validates the request, builds the client and bots, wires all events, loads archive data when
    /// a path is given, resolves the client version and starts connecting. Events are subscribed
    /// before Start, so no early state change or log is missed.
    /// </summary>
    private async Task StartAsync(StartRequest request)
    {
        // Only one client per worker. Stop sets _client back to null, after which start is
        // accepted again.
        if (_client is not null) throw new InvalidOperationException("Runtime is already started.");
        _request = request;
        _shutdown = new CancellationTokenSource();

        // The PIN is optional: empty or whitespace means none. A PIN that is present must be 6 to
        // 8 ASCII digits after trimming. For example "123456" passes, while "12345" or "12a456" is
        // rejected before any connection is made.
        string secondaryPassword = request.SecondaryPassword?.Trim() ?? string.Empty;
        if (secondaryPassword.Length > 0
            && (secondaryPassword.Length < 6 || secondaryPassword.Length > 8 || secondaryPassword.Any(ch => ch < '0' || ch > '9')))
        {
            throw new InvalidOperationException("PIN muss 6 bis 8 Ziffern enthalten.");
        }

        // The resolved archive path is logged even when no path was given; in that case it becomes
        // just the bare file name Media.pk2.
        Emit("log", new { message = "Runtime assembly: " + typeof(SilkroadClient).Assembly.Location });
        Emit("log", new
        {
            message = "Version source: " + request.ClientVersionSource
                + ", Media.pk2: " + ResolveMediaPk2Path(request.MediaPk2Path ?? string.Empty)
        });
        Emit("log", new { message = "Login server: " + request.ServerName });
        // Logs only whether a PIN is set and its length, never its value.
        Emit("log", new { message = $"PIN configured: {(secondaryPassword.Length > 0 ? "yes" : "no")}, length: {secondaryPassword.Length}" });

        _client = new SilkroadClient
        {
            GatewayIp = request.GatewayHost,
            GatewayPort = request.GatewayPort,
            Locale = request.Locale,
            DebugLevel = request.DebugLevel,
            CurrentAccount = new Account
            {
                Username = request.Username,
                Password = request.Password,
                SecondaryPassword = secondaryPassword,
                ServerName = request.ServerName,
                CharacterName = request.CharacterName ?? string.Empty,
                AutoLogin = true
            }
        };
        // The alchemy and stone bots take the client here. The drop-test bot receives the client
        // only later, in StartDropTest.
        _alchemyBot = new InventoryAlchemyBot(_client);
        _stoneBot = new StonePimpBot(_client);
        _dropTestBot = new DropTestBot();
        _alchemyBot.OnLog += message => Emit("log", new { message });
        _stoneBot.OnLog += message => Emit("log", new { message });
        _dropTestBot.OnLog += message => Emit("log", new { message });
        // Both upgrade bots report through one combined alchemy event, so a change in either one
        // resends the state of both.
        _alchemyBot.OnStateChanged += () => EmitAlchemyState();
        _stoneBot.OnStateChanged += () => EmitAlchemyState();
        _dropTestBot.OnStateChanged += EmitDropTestState;
        _dropTestBot.OnDropsChanged += EmitDropTestState;
        WireClient(_client);

        // Without an archive path no reference data is loaded. GameData stays unset, icons and
        // option assignments stay empty, and item stat lists stay empty in snapshots.
        if (!string.IsNullOrWhiteSpace(request.MediaPk2Path))
        {
            // If loading throws, _client is already assigned. The error event is then followed by
            // refusals of further start commands until a stop command clears it.
            await LoadPk2Async(request.MediaPk2Path);
            _client.GameData = _gameData;
        }

        // Resolved after loading, because the pk2 source reads the version from the same archive.
        _client.ClientVersion = ResolveInitialClientVersion(request);
        Emit("log", new { message = $"Initial client version: {_client.ClientVersion}" });
        Emit("status", new { loginStatus = "connecting", state = "ConnectingToGateway", clientVersion = _client.ClientVersion });
        _client.Start();
    }

    /// <summary>
    /// Loads the three reference sets one after another on the thread pool, so archive parsing does
    /// not block the thread awaiting StartAsync. Progress is logged only at 0, 20, 40, 60, 80 and
    /// 100 percent. A missing archive throws FileNotFoundException, which reaches the parent as an
    /// error event.
    /// </summary>
    private async Task LoadPk2Async(string mediaPk2Path)
    {
        mediaPk2Path = ResolveMediaPk2Path(mediaPk2Path);
        if (!File.Exists(mediaPk2Path)) throw new FileNotFoundException("Media.pk2 wurde nicht gefunden.", mediaPk2Path);
        Emit("log", new { message = "Loading Media.pk2 reference data..." });
        _gameData = await Task.Run(() =>
        {
            var refs = new GameReferenceManager();
            refs.Load(mediaPk2Path, (message, percent) =>
            {
                if (percent == 100 || percent % 20 == 0) Emit("log", new { message = $"PK2 {percent}%: {message}" });
            });
            return refs;
        });
        // The icon and assignment loaders each open the archive again in their own task.
        _itemIcons = await Task.Run(() => LoadItemIcons(mediaPk2Path));
        _magicOptionAssignments = await Task.Run(() => LoadMagicOptionAssignments(mediaPk2Path));
        // These counts show whether the tables were found; MagicAssign=0 means the assignment
        // tables produced no entries.
        Emit("log", new { message = $"Media.pk2 loaded: Items={_gameData.ItemData.Count}, MagicOpts={_gameData.MagicOptionData.Count}, MagicAssign={_magicOptionAssignments.Count}" });
    }

    /// <summary>
    /// Picks the version sent to the gateway. "manual" requires a positive ManualClientVersion.
    /// "pk2" requires an archive path and reads the version from it. Any other source uses a
    /// positive manual value if one is given, otherwise 1: a source of "auto" with
    /// ManualClientVersion 0 yields 1.
    /// </summary>
    private uint ResolveInitialClientVersion(StartRequest request)
    {
        return request.ClientVersionSource switch
        {
            "manual" => request.ManualClientVersion is > 0 and var manual
                ? (uint)manual
                : throw new InvalidOperationException("Manuelle Clientversion fehlt."),
            "pk2" => string.IsNullOrWhiteSpace(request.MediaPk2Path)
                ? throw new InvalidOperationException("Clientversion aus PK2 benoetigt einen Media.pk2 Pfad.")
                : (uint)ReadClientVersionFromPk2(request.MediaPk2Path),
            _ => request.ManualClientVersion is > 0 and var manual ? (uint)manual : 1u
        };
    }

    /// <summary>
    /// Opens the archive and decodes the version file. The file starts with a 32-bit length,
    /// followed by that many encrypted bytes. These are decrypted with Blowfish under a fixed key,
    /// and the first four characters are parsed as a decimal number. A non-numeric result makes
    /// int.Parse throw.
    /// </summary>
    private static int ReadClientVersionFromPk2(string mediaPk2Path)
    {
        mediaPk2Path = ResolveMediaPk2Path(mediaPk2Path);
        using var pk2Stream = new Pk2Stream(mediaPk2Path, "169841");
        var versionFile = pk2Stream.GetFile("SV.T") ?? throw new InvalidOperationException("SV.T wurde in Media.pk2 nicht gefunden.");
        var data = versionFile.GetContent();
        using var reader = new BinaryReader(new MemoryStream(data));
        var length = reader.ReadInt32();
        var encrypted = reader.ReadBytes(length);
        var blowfish = new Blowfish();
        blowfish.Initialize(Encoding.ASCII.GetBytes("SILKROADVERSION"), 0, 8);
        var decrypted = blowfish.Decode(encrypted);
        return int.Parse(Encoding.ASCII.GetString(decrypted, 0, 4));
    }

    /// <summary>
    /// Accepts either the archive file itself or its folder. A value ending in Media.pk2 (any case)
    /// is returned trimmed; anything else gets that file name appended with the platform separator,
    /// so a folder "Game" becomes "Game/Media.pk2".
    /// </summary>
    private static string ResolveMediaPk2Path(string configuredPath)
    {
        var trimmed = configuredPath.Trim();
        return trimmed.EndsWith("Media.pk2", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : Path.Combine(trimmed, "Media.pk2");
    }

    /// <summary>
    /// Translates client callbacks into output events. Entering the game emits a snapshot at once.
    /// Every other change to the character, inventory or entities only queues a throttled snapshot,
    /// because these callbacks can fire in rapid bursts.
    /// </summary>
    private void WireClient(SilkroadClient client)
    {
        client.OnLog += message => Emit("log", new { message });
        client.OnStateChanged += state => Emit("status", new
        {
            loginStatus = MapState(state),
            state = state.ToString(),
            clientVersion = client.ClientVersion
        });
        // Only the id, name, online flag and status of each server are forwarded.
        client.OnServerListReceived += servers => Emit("serverList", new
        {
            servers = servers.Select(s => new
            {
                s.Id,
                s.Name,
                s.IsOnline,
                s.Status
            })
        });
        client.OnCharacterListReceived += characters => Emit("characterList", new { characters });
        client.OnLoginSuccess += () => Emit("status", new { loginStatus = "agent", state = "GatewayLoginSuccess", clientVersion = client.ClientVersion });
        client.OnLoginFailed += message => Emit("error", new { message });
        client.OnDisconnected += () => Emit("status", new { loginStatus = "offline", state = "Disconnected", clientVersion = client.ClientVersion });
        client.OnInGame += () =>
        {
            Emit("status", new { loginStatus = "in-game", state = "InGame", clientVersion = client.ClientVersion });
            EmitSnapshot();
        };
        client.OnCharacterInfoUpdated += _ => QueueSnapshot();
        client.OnInventoryUpdated += QueueSnapshot;
        client.OnEntitySpawned += _ => QueueSnapshot();
        client.OnEntityDespawned += _ => QueueSnapshot();
        client.OnEntitiesChanged += QueueSnapshot;
        client.OnEntityMoved += (_, _) => QueueSnapshot();
        TryWireStallSaleEvent(client);
        client.OnChatMessage += message => Emit("chat", new
        {
            timestamp = message.Timestamp,
            type = message.Type.ToString(),
            sender = message.Sender,
            message = message.Message
        });
    }

    /// <summary>
    /// Subscribes to OnStallSale by reflection, so the worker accepts either handler shape or none.
    /// The three-argument form carries the sold stall slot; the two-argument form reports the slot
    /// as null. A missing event returns silently. An unknown signature is logged as unavailable
    /// instead of failing the start.
    /// </summary>
    private void TryWireStallSaleEvent(SilkroadClient client)
    {
        var stallSaleEvent = client.GetType().GetEvent("OnStallSale");
        if (stallSaleEvent is null) return;

        try
        {
            if (stallSaleEvent.EventHandlerType == typeof(Action<byte, bool, uint?>))
            {
                stallSaleEvent.AddEventHandler(client, new Action<byte, bool, uint?>((soldStallSlot, autoClosed, soldRefObjId) =>
                {
                    Emit("stallSale", new { soldStallSlot, autoClosed, soldRefObjId });
                    QueueSnapshot();
                }));
            }
            else if (stallSaleEvent.EventHandlerType == typeof(Action<bool, uint?>))
            {
                stallSaleEvent.AddEventHandler(client, new Action<bool, uint?>((autoClosed, soldRefObjId) =>
                {
                    Emit("stallSale", new { soldStallSlot = (byte?)null, autoClosed, soldRefObjId });
                    QueueSnapshot();
                }));
            }
            else
            {
                throw new InvalidOperationException("Unsupported OnStallSale signature: " + (stallSaleEvent.EventHandlerType?.FullName ?? "unknown"));
            }

            Emit("log", new { message = "[Stallbot] Stall sale packet hook active." });
        }
        catch (Exception ex)
        {
            Emit("log", new { message = "[Stallbot] Stall sale packet hook unavailable: " + ex.Message });
        }
    }

    /// <summary>
    /// Builds and writes a snapshot immediately, bypassing the throttle. It records the time, so
    /// queued snapshots measure their delay from this point.
    /// </summary>
    private void EmitSnapshot()
    {
        var client = _client;
        if (client is null) return;
        _lastSnapshotAt = DateTime.UtcNow;
        var snapshot = CreateSnapshot(client);
        _readySnapshotSent = true;
        Emit("snapshot", snapshot);
    }

    /// <summary>
    /// Coalesces bursts of updates into one snapshot sent at least 500 ms after the previous one.
    /// The exchange returns 1 when a task is already pending, so extra calls are dropped. That
    /// pending task reads state only when it runs, so it still reflects their changes. Example: 200
    /// ms after the last snapshot the task waits 300 ms; after 900 ms it emits at once.
    /// </summary>
    private void QueueSnapshot()
    {
        if (Interlocked.Exchange(ref _snapshotQueued, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var elapsed = DateTime.UtcNow - _lastSnapshotAt;
                if (elapsed.TotalMilliseconds < 500)
                {
                    await Task.Delay(500 - (int)elapsed.TotalMilliseconds);
                }
                // Cleared before the state is read, so a change that arrives while this snapshot
                // is built queues the next one, and one failed snapshot does not block all later
                // ones.
                Interlocked.Exchange(ref _snapshotQueued, 0);
                EmitSnapshot();
            }
            catch (Exception ex)
            {
                // Errors while reading client state are logged rather than raised, because nothing
                // awaits this task.
                Emit("log", new { message = "Snapshot skipped: " + ex.Message });
            }
        });
    }

    /// <summary>
    /// Reads character, inventory, nearby entities and drop-test progress from live client and bot
    /// state into one snapshot record.
    /// </summary>
    private RuntimeSnapshot CreateSnapshot(SilkroadClient client)
    {
        // Global coordinates combine the region's low byte (for X) or high byte (for Y) with the
        // local position divided by ten; region 0 maps to 0,0. Example: region 0x6A88 with PosX
        // 960 gives X = (0x88 - 135) * 192 + 96 = 288. With PosY 0 it gives Y = (0x6A - 92) * 192
        // = 2688.
        var globalX = client.CharInfo.RegionId == 0 ? 0f : ((client.CharInfo.RegionId & 0xFF) - 135) * 192f + (client.CharInfo.PosX / 10f);
        var globalY = client.CharInfo.RegionId == 0 ? 0f : ((client.CharInfo.RegionId >> 8) - 92) * 192f + (client.CharInfo.PosY / 10f);

        var character = new RuntimeCharacter(
            client.CharInfo.Name,
            client.CharInfo.Level,
            client.CharInfo.RegionId,
            client.CharInfo.PosX,
            client.CharInfo.PosY,
            client.CharInfo.PosZ,
            globalX,
            globalY,
            client.CharInfo.HP,
            client.CharInfo.MaxHP,
            client.CharInfo.MP,
            client.CharInfo.MaxMP,
            client.CharInfo.Gold);

        // Only slots 13 through 140 are reported, 128 slots in all; lower slot numbers never
        // appear in the list.
        var inventory = client.CharInfo.MainInventory.GetAllItems()
            .Where(item => item.Slot >= 13 && item.Slot < 141)
            .Select(MapInventoryItem)
            .OrderBy(item => item.Slot)
            .ToList();

        // Only monsters and drops are listed. They are sorted first by the type's text, so "Drop"
        // entries come before "Monster", and then by name.
        var nearby = client.GetEntities()
            .Where(entity => entity.Type == EntityType.Monster || entity.Type == EntityType.Drop)
            .Select(MapNearbyEntity)
            .OrderBy(entity => entity.Type)
            .ThenBy(entity => entity.Name)
            .ToList();

        // Null when no runtime has been started; otherwise it carries the same fields as the
        // dropTest event.
        var dropTest = _dropTestBot is null
            ? null
            : new RuntimeDropTestState(
                _dropTestBot.IsRunning,
                _dropTestBot.MobRefObjId,
                _dropTestBot.MobName,
                _dropTestBot.TotalSpawnCount,
                _dropTestBot.BatchSize,
                _dropTestBot.DelayMs,
                _dropTestBot.SpawnedSoFar,
                _dropTestBot.TotalDrops,
                _dropTestBot.StatusMessage,
                _dropTestBot.GetDrops().Select(drop => new RuntimeDropEntry(drop.RefObjId, drop.ItemName, drop.CodeName, drop.Quantity)).ToList());

        return new RuntimeSnapshot(character, inventory, nearby, _readySnapshotSent, dropTest);
    }

    /// <summary>
    /// Falls back to the type label when the entity has no name, so every row has display text.
    /// </summary>
    private static RuntimeNearbyEntity MapNearbyEntity(SpawnedEntity entity)
    {
        return new RuntimeNearbyEntity(
            entity.UniqueId,
            entity.RefObjId,
            entity.Type.ToString(),
            string.IsNullOrWhiteSpace(entity.Name) ? entity.TypeLabel : entity.Name,
            entity.Position.RegionId,
            entity.Position.X,
            entity.Position.Y,
            entity.Position.Z,
            entity.Position.WorldX,
            entity.Position.WorldY);
    }

    /// <summary>
    /// Maps one inventory item, adding reference data when it is available. page and pageSlot
    /// split the slot into 32-wide pages starting at slot 13. Slot 13 gives page 1, slot 0; slot 45
    /// gives page 2, slot 0; slot 140 gives page 4, slot 31.
    /// </summary>
    private RuntimeInventoryItem MapInventoryItem(InventoryItem item)
    {
        var client = _client;
        var refItem = _gameData?.GetRefItem(item.ItemId);
        var degree = refItem?.Degree;
        // Both rarity 0 and an unknown item yield null, which is then omitted from the JSON.
        var rarity = refItem is not null && refItem.Rarity != 0 ? refItem.Rarity.ToString() : null;
        var page = (item.Slot - 13) / 32 + 1;
        var pageSlot = (item.Slot - 13) % 32;

        var whiteStats = new List<RuntimeStat>();
        // Stats need both a live client and a reference item, so without archive data both stat
        // lists stay empty.
        if (client is not null && refItem is not null)
        {
            foreach (var statGroup in KnownWhiteStatGroups)
            {
                var stat = AlchemyStatResolver.ReadWhite(client, item, refItem, statGroup);
                if (stat is null)
                {
                    continue;
                }
                whiteStats.Add(MapRuntimeStat(stat));
            }
        }

        var blueStats = new List<RuntimeStat>();
        if (client is not null && refItem is not null)
        {
            // Blue stats are probed only for the groups returned by GetAvailableBlueGroups for
            // this item.
            foreach (var statGroup in GetAvailableBlueGroups(refItem, item))
            {
                var stat = AlchemyStatResolver.ReadBlue(client, item, refItem, statGroup);
                if (stat is null)
                {
                    continue;
                }
                blueStats.Add(MapRuntimeStat(stat));
            }
        }

        var bindings = item.BindingOptions
            .Select(option => new RuntimeBindingOption(option.BindType.ToString(), option.Slot, option.Id, option.Value))
            .ToList();

        // The display name falls back to the code name, and a missing icon is null. Amount 0 is
        // shown as 1. Plus level, durability and variance are set only for equipment, so they drop
        // out of the JSON for other items. Variance is formatted as hex, so 255 becomes "0xFF".
        return new RuntimeInventoryItem(
            item.Slot,
            page,
            pageSlot,
            item.ItemId,
            item.CodeName,
            string.IsNullOrWhiteSpace(item.DisplayName) ? item.CodeName : item.DisplayName,
            _itemIcons.TryGetValue(item.ItemId, out var icon) ? icon : null,
            item.Amount == 0 ? 1 : item.Amount,
            new RuntimeItemStats(
                item.IsEquip ? item.OptLevel : null,
                item.IsEquip ? item.Durability : null,
                degree,
                rarity,
                item.IsEquip ? $"0x{item.Variance:X}" : null,
                whiteStats,
                blueStats,
                bindings));
    }

    /// <summary>
    /// Copies the resolver's stat snapshot field by field into the output record.
    /// </summary>
    private RuntimeStat MapRuntimeStat(AlchemyStatSnapshot stat) =>
        new(stat.Code, stat.Label, stat.Value, stat.MaxValue, stat.Percent, stat.CanFuse, stat.Source, stat.StoneAvailable);

    /// <summary>
    /// Collects MATTR_ groups from three sources. First come the assignment groups for the item's
    /// TypeID3:TypeID4 class, then the groups of magic options already on the item. Only when both
    /// give nothing and reference data is loaded, every known MATTR_ group is used. The set ignores
    /// case, so duplicates collapse, and the result is sorted case-insensitively.
    /// </summary>
    private IEnumerable<string> GetAvailableBlueGroups(RefObjItem refItem, InventoryItem item)
    {
        var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var assignmentKey = $"{refItem.TypeID3}:{refItem.TypeID4}";
        if (_magicOptionAssignments.TryGetValue(assignmentKey, out var assignedGroups))
        {
            foreach (var group in assignedGroups)
            {
                if (group.StartsWith("MATTR_", StringComparison.OrdinalIgnoreCase))
                {
                    groups.Add(group);
                }
            }
        }

        foreach (var magicOption in item.MagicOptions)
        {
            // Options whose id is missing from the reference data have no group and are skipped.
            var group = _gameData?.GetMagicOption(magicOption.Id)?.Group;
            if (!string.IsNullOrWhiteSpace(group) && group.StartsWith("MATTR_", StringComparison.OrdinalIgnoreCase))
            {
                groups.Add(group);
            }
        }

        if (groups.Count == 0 && _gameData is not null)
        {
            foreach (var group in _gameData.MagicOptionData.Values
                         .Where(option => option.Group.StartsWith("MATTR_", StringComparison.OrdinalIgnoreCase))
                         .Select(option => option.Group)
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                groups.Add(group);
            }
        }

        return groups.OrderBy(group => group, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The textdata itemdata file is an index that lists the real item tables. Each listed name is
    /// lowercased and looked up in the same folder, and missing files are skipped. Without the
    /// index file the map stays empty.
    /// </summary>
    private static Dictionary<uint, string> LoadItemIcons(string mediaPk2Path)
    {
        mediaPk2Path = ResolveMediaPk2Path(mediaPk2Path);
        using var pk2 = new Pk2Stream(mediaPk2Path, "169841");
        var result = new Dictionary<uint, string>();
        var listFile = pk2.GetFile(@"server_dep\silkroad\textdata\itemdata.txt");
        if (listFile is null)
        {
            return result;
        }

        foreach (var relative in ReadPk2ListFile(listFile.GetContent()))
        {
            var file = pk2.GetFile(@"server_dep\silkroad\textdata\" + relative.ToLowerInvariant());
            if (file is null) continue;
            ParseItemIconFile(file.GetContent(), result);
        }

        return result;
    }

    /// <summary>
    /// The assignment file is first parsed as data. Only if that yields no entries is it read as an
    /// index of further .txt tables, each merged into the same dictionary. A missing file gives an
    /// empty map, which leaves GetAvailableBlueGroups with only item options and its fallback.
    /// </summary>
    private static Dictionary<string, HashSet<string>> LoadMagicOptionAssignments(string mediaPk2Path)
    {
        mediaPk2Path = ResolveMediaPk2Path(mediaPk2Path);
        using var pk2 = new Pk2Stream(mediaPk2Path, "169841");
        var assignments = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var listFile = pk2.GetFile(@"server_dep\silkroad\textdata\magicoptionassign.txt");
        if (listFile is null)
        {
            return assignments;
        }

        ParseMagicOptionAssignFile(listFile.GetContent(), assignments);
        if (assignments.Count > 0)
        {
            return assignments;
        }

        foreach (var relative in ReadPk2ListFile(listFile.GetContent()))
        {
            if (!relative.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var file = pk2.GetFile(@"server_dep\silkroad\textdata\" + relative.ToLowerInvariant());
            if (file is null)
            {
                continue;
            }
            ParseMagicOptionAssignFile(file.GetContent(), assignments);
        }

        return assignments;
    }

    /// <summary>
    /// Reads tab-separated rows. Column 0 must be a nonzero byte, and columns 2 and 3 are the class
    /// bytes that form the key. From column 4 on, only MATTR_ names are kept, and blank or "xxx"
    /// cells are skipped. A valid row creates its key even when it lists no MATTR_ value. Rows with
    /// the same key merge their groups.
    /// </summary>
    private static void ParseMagicOptionAssignFile(byte[] content, Dictionary<string, HashSet<string>> assignments)
    {
        using var reader = new StreamReader(new MemoryStream(content), Encoding.UTF8);
        while (!reader.EndOfStream)
        {
            var line = reader.ReadLine()?.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
            {
                continue;
            }

            var columns = line.Split('\t');
            if (columns.Length <= 4 || !byte.TryParse(columns[0], out var service) || service == 0)
            {
                continue;
            }

            if (!byte.TryParse(columns[2], out var class3) || !byte.TryParse(columns[3], out var class4))
            {
                continue;
            }

            var key = $"{class3}:{class4}";
            if (!assignments.TryGetValue(key, out var groups))
            {
                groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                assignments[key] = groups;
            }

            for (var columnIndex = 4; columnIndex < columns.Length; columnIndex++)
            {
                var value = columns[columnIndex].Trim();
                if (string.IsNullOrWhiteSpace(value) || value.Equals("xxx", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (value.StartsWith("MATTR_", StringComparison.OrdinalIgnoreCase))
                {
                    groups.Add(value);
                }
            }
        }
    }

    /// <summary>
    /// Yields trimmed lines, skipping blank ones and those starting with //. The iterator is lazy,
    /// so the reader stays open until enumeration finishes.
    /// </summary>
    private static IEnumerable<string> ReadPk2ListFile(byte[] content)
    {
        using var reader = new StreamReader(new MemoryStream(content), Encoding.UTF8);
        while (!reader.EndOfStream)
        {
            var line = reader.ReadLine()?.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
            {
                continue;
            }

            yield return line;
        }
    }

    /// <summary>
    /// Reads rows with at least 55 columns, a nonzero byte in column 0 and a numeric id in column
    /// 1, and takes the icon from column 54. Only image extensions are accepted. Backslashes become
    /// slashes and .ddj becomes .png under a fixed web prefix, so item\a.ddj maps to the prefix
    /// plus item/a.png. A later row with the same id overwrites an earlier one.
    /// </summary>
    private static void ParseItemIconFile(byte[] content, Dictionary<uint, string> icons)
    {
        using var reader = new StreamReader(new MemoryStream(content), Encoding.UTF8);
        while (!reader.EndOfStream)
        {
            var line = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
            {
                continue;
            }

            var columns = line.Split('\t');
            if (columns.Length <= 54)
            {
                continue;
            }

            if (!byte.TryParse(columns[0], out var service) || service == 0)
            {
                continue;
            }

            if (!uint.TryParse(columns[1], out var refObjId))
            {
                continue;
            }

            var icon = columns[54].Trim();
            if (string.IsNullOrWhiteSpace(icon) || icon.Equals("xxx", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!icon.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase)
                && !icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                && !icon.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                && !icon.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            icons[refObjId] = "/images/sro/" + icon.Replace('\\', '/').Replace(".ddj", ".png", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Forwards the target region and local coordinates to the client. Unlike stall actions, it
    /// does not check for the in-game state.
    /// </summary>
    private void Move(MoveRequest request)
    {
        var client = _client ?? throw new InvalidOperationException("Runtime ist nicht gestartet.");
        client.SendMove(request.RegionId, request.X, request.Y, request.Z);
    }

    /// <summary>
    /// Parses the chat type case-insensitively from an enum member name. As with Enum.TryParse in
    /// general, a numeric string also parses even if it matches no defined member. The receiver is
    /// passed through unchanged.
    /// </summary>
    private void SendChat(ChatRequest request)
    {
        var client = _client ?? throw new InvalidOperationException("Runtime ist nicht gestartet.");
        if (!Enum.TryParse<ChatType>(request.Type, ignoreCase: true, out var chatType))
        {
            throw new InvalidOperationException("Chat-Typ ist ungueltig.");
        }

        client.SendChat(chatType, request.Message, request.Receiver);
    }

    /// <summary>
    /// Dispatches one stall action after checking for the in-game state. Each action sends its
    /// packet and then logs. Unknown actions throw and reach the parent as an error event.
    /// </summary>
    private void SendStallCommand(StallCommand request)
    {
        var client = _client ?? throw new InvalidOperationException("Runtime ist nicht gestartet.");
        if (client.State != ClientState.InGame)
        {
            throw new InvalidOperationException("Stall kann nur ingame gesteuert werden.");
        }

        switch (request.Action)
        {
            // A welcome message is sent after creation only when one is given. If that message
            // fails validation, an error event follows even though the create packet was already
            // sent.
            case "create":
                SendStallCreate(request.Name);
                if (!string.IsNullOrWhiteSpace(request.WelcomeMessage))
                {
                    SendStallWelcome(request.WelcomeMessage);
                }
                Emit("log", new { message = "[Stallbot] Stall created: " + request.Name });
                break;
            case "close":
                SendStallClose();
                Emit("log", new { message = "[Stallbot] Stall close sent." });
                break;
            case "welcome":
                SendStallWelcome(request.WelcomeMessage);
                Emit("log", new { message = "[Stallbot] Welcome message sent." });
                break;
            case "registerItem":
                SendStallRegisterItem(request);
                Emit("log", new { message = $"[Stallbot] Registered inventory slot {request.InventorySlot} in stall slot {request.StallSlot}." });
                break;
            case "removeItem":
                SendStallRemoveItem(request.StallSlot);
                Emit("log", new { message = $"[Stallbot] Removed stall slot {request.StallSlot}." });
                break;
            case "changePrice":
                SendStallChangePrice(request);
                Emit("log", new { message = $"[Stallbot] Changed price for stall slot {request.StallSlot}." });
                break;
            case "setState":
                // A missing Open flag counts as false and is logged as modify.
                SendStallState(request.Open == true);
                Emit("log", new { message = "[Stallbot] Stall state sent: " + (request.Open == true ? "open" : "modify") + "." });
                break;
            default:
                throw new InvalidOperationException("Stall-Aktion ist ungueltig.");
        }
    }

    /// <summary>
    /// The name must be 1 to 50 characters after trimming and is written as a Unicode string after
    /// opcode 0x70B1.
    /// </summary>
    private void SendStallCreate(string name)
    {
        var safeName = NormalizeStallText(name, "Stallname", 50);
        var packet = CreatePacket(0x70B1);
        PacketCall(packet, "WriteUnicode", safeName);
        SendPacket(packet);
    }

    private void SendStallClose()
    {
        var packet = CreatePacket(0x70B2);
        SendPacket(packet);
    }

    /// <summary>
    /// Shares opcode 0x70BA with the register, remove, price and state sends, and the leading byte
    /// differs for each of them; here it is 6. The message must be 1 to 120 characters after
    /// trimming.
    /// </summary>
    private void SendStallWelcome(string? message)
    {
        var safeMessage = NormalizeStallText(message, "Welcome-Nachricht", 120);
        var packet = CreatePacket(0x70BA);
        PacketCall(packet, "WriteByte", (byte)6);
        PacketCall(packet, "WriteUnicode", safeMessage);
        SendPacket(packet);
    }

    /// <summary>
    /// Validates every field before building the packet, so invalid input sends nothing. Limits:
    /// stall slot 0 to 9, inventory slot 0 to 255, quantity 1 to 30000, and a whole, non-negative
    /// price. The fields are written in the order shown and end with the fixed values 2 and 0.
    /// </summary>
    private void SendStallRegisterItem(StallCommand request)
    {
        var stallSlot = ValidateByte(request.StallSlot, 0, 9, "Stallslot");
        var inventorySlot = ValidateByte(request.InventorySlot, 0, 0xFF, "Inventarslot");
        var quantity = ValidateUShort(request.Quantity, 1, 30000, "Menge");
        var price = ValidateULong(request.Price, "Preis");

        var packet = CreatePacket(0x70BA);
        PacketCall(packet, "WriteByte", (byte)2);
        PacketCall(packet, "WriteByte", stallSlot);
        PacketCall(packet, "WriteByte", inventorySlot);
        PacketCall(packet, "WriteUShort", quantity);
        PacketCall(packet, "WriteULong", price);
        PacketCall(packet, "WriteUInt", 2u);
        PacketCall(packet, "WriteUShort", (ushort)0);
        SendPacket(packet);
    }

    /// <summary>
    /// Writes leading byte 3, the validated stall slot and a fixed zero.
    /// </summary>
    private void SendStallRemoveItem(int? stallSlotValue)
    {
        var stallSlot = ValidateByte(stallSlotValue, 0, 9, "Stallslot");
        var packet = CreatePacket(0x70BA);
        PacketCall(packet, "WriteByte", (byte)3);
        PacketCall(packet, "WriteByte", stallSlot);
        PacketCall(packet, "WriteUShort", (ushort)0);
        SendPacket(packet);
    }

    /// <summary>
    /// Writes leading byte 1, the stall slot, a fixed 1, the price and a fixed zero. The price is
    /// validated the same way as in registration.
    /// </summary>
    private void SendStallChangePrice(StallCommand request)
    {
        var stallSlot = ValidateByte(request.StallSlot, 0, 9, "Stallslot");
        var price = ValidateULong(request.Price, "Preis");
        var packet = CreatePacket(0x70BA);
        PacketCall(packet, "WriteByte", (byte)1);
        PacketCall(packet, "WriteByte", stallSlot);
        PacketCall(packet, "WriteUShort", (ushort)1);
        PacketCall(packet, "WriteULong", price);
        PacketCall(packet, "WriteUShort", (ushort)0);
        SendPacket(packet);
    }

    /// <summary>
    /// Writes leading byte 5, then 1 for open and 0 otherwise.
    /// </summary>
    private void SendStallState(bool open)
    {
        var packet = CreatePacket(0x70BA);
        PacketCall(packet, "WriteByte", (byte)5);
        PacketCall(packet, "WriteByte", open ? (byte)1 : (byte)0);
        PacketCall(packet, "WriteUShort", (ushort)0);
        SendPacket(packet);
    }

    /// <summary>
    /// Creates the library's packet object by reflection. The first constructor whose first
    /// parameter is a small integer type receives the opcode converted to that type. Each remaining
    /// parameter gets its declared default, a zero value for value types, or null. Throws when the
    /// type or a matching constructor is not found.
    /// </summary>
    private object CreatePacket(ushort opcode)
    {
        var type = typeof(SilkroadClient).Assembly.GetType("Legacy_Clientless.Network.SecurityApi.Packet")
            ?? throw new InvalidOperationException("Packet-Typ wurde in der Clientless Assembly nicht gefunden.");

        var ctor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(item => item.GetParameters().Length >= 1 && IsNumericType(item.GetParameters()[0].ParameterType))
            ?? throw new InvalidOperationException("Packet-Konstruktor wurde nicht gefunden.");

        var parameters = ctor.GetParameters();
        var args = new object?[parameters.Length];
        args[0] = Convert.ChangeType(opcode, parameters[0].ParameterType);
        for (var i = 1; i < parameters.Length; i++)
        {
            args[i] = parameters[i].HasDefaultValue
                ? parameters[i].DefaultValue
                : parameters[i].ParameterType.IsValueType
                    ? Activator.CreateInstance(parameters[i].ParameterType)
                    : null;
        }

        return ctor.Invoke(args) ?? throw new InvalidOperationException("Packet konnte nicht erzeugt werden.");
    }

    /// <summary>
    /// Invokes a one-parameter writer method by name on the packet. Overloads whose parameter type
    /// equals the value's runtime type come first; otherwise the first overload found is used. The
    /// value is converted with Convert.ChangeType, which throws when it does not fit, such as 300
    /// into a byte.
    /// </summary>
    private static void PacketCall(object packet, string methodName, object value)
    {
        var candidates = packet.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(method => method.Name == methodName
                && method.GetParameters().Length == 1)
            .OrderByDescending(method => method.GetParameters()[0].ParameterType == value.GetType());

        var method = candidates.FirstOrDefault()
            ?? throw new InvalidOperationException("Packet-Methode " + methodName + " wurde nicht gefunden.");

        var parameterType = method.GetParameters()[0].ParameterType;
        var converted = parameterType == typeof(string)
            ? Convert.ToString(value)
            : Convert.ChangeType(value, parameterType);
        method.Invoke(packet, [converted]);
    }

    /// <summary>
    /// Reads the client's private _security field by reflection and calls its single-argument Send
    /// method whose parameter accepts the packet. Each lookup throws a descriptive error when the
    /// member is missing or the field value is null, so a mismatched client library fails here
    /// rather than sending nothing silently.
    /// </summary>
    private void SendPacket(object packet)
    {
        var client = _client ?? throw new InvalidOperationException("Runtime ist nicht gestartet.");
        var securityField = typeof(SilkroadClient).GetField("_security", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("Security-Sender wurde nicht gefunden.");
        var security = securityField.GetValue(client)
            ?? throw new InvalidOperationException("Security-Sender ist nicht initialisiert.");
        var sendMethod = security.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(method => method.Name == "Send"
                && method.GetParameters().Length == 1
                && method.GetParameters()[0].ParameterType.IsInstanceOfType(packet))
            ?? throw new InvalidOperationException("Security-Send-Methode wurde nicht gefunden.");
        sendMethod.Invoke(security, [packet]);
    }

    /// <summary>
    /// Trims the text, then rejects empty or too-long text with the given label in the message.
    /// Returns the trimmed text.
    /// </summary>
    private static string NormalizeStallText(string? value, string label, int maxLength)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            throw new InvalidOperationException(label + " fehlt.");
        }
        if (text.Length > maxLength)
        {
            throw new InvalidOperationException(label + " ist zu lang.");
        }
        return text;
    }

    /// <summary>
    /// A missing value or one outside min..max throws, so stall slot 10 with a maximum of 9 is
    /// rejected.
    /// </summary>
    private static byte ValidateByte(int? value, int min, int max, string label)
    {
        if (!value.HasValue || value.Value < min || value.Value > max)
        {
            throw new InvalidOperationException(label + " ist ungueltig.");
        }
        return (byte)value.Value;
    }

    private static ushort ValidateUShort(int? value, int min, int max, string label)
    {
        if (!value.HasValue || value.Value < min || value.Value > max)
        {
            throw new InvalidOperationException(label + " ist ungueltig.");
        }
        return (ushort)value.Value;
    }

    /// <summary>
    /// Accepts only whole, non-negative amounts up to ulong.MaxValue; 12.5, -1 and null all throw.
    /// </summary>
    private static ulong ValidateULong(decimal? value, string label)
    {
        if (!value.HasValue || value.Value < 0 || value.Value > ulong.MaxValue || value.Value != decimal.Truncate(value.Value))
        {
            throw new InvalidOperationException(label + " ist ungueltig.");
        }
        return (ulong)value.Value;
    }

    /// <summary>
    /// Integer types that may serve as the packet constructor's opcode parameter.
    /// </summary>
    private static bool IsNumericType(Type type) =>
        type == typeof(byte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(int) || type == typeof(short);

    /// <summary>
    /// Requires a started runtime and at least one goal. Any queue already running is cancelled and
    /// both bots are stopped before the new queue starts on the thread pool, so only one queue runs
    /// at a time.
    /// </summary>
    private void StartAlchemyQueue(AlchemyQueueRequest request)
    {
        if (_client is null || _alchemyBot is null || _stoneBot is null)
        {
            throw new InvalidOperationException("Runtime ist nicht gestartet.");
        }

        if (request.Goals.Count == 0)
        {
            throw new InvalidOperationException("Alchemy Queue ist leer.");
        }

        StopAlchemyQueue("Alchemy Queue replaced.");
        _alchemyQueueCts = new CancellationTokenSource();
        var token = _alchemyQueueCts.Token;
        Emit("log", new { message = $"[AlchemyQueue] Starting {request.Goals.Count} goal(s)." });
        _ = Task.Run(() => RunAlchemyQueueAsync(request.Goals, token));
    }

    /// <summary>
    /// Works through the goals strictly one after another. A goal whose slot is empty is skipped
    /// with a log. Mode "plus" runs the plus bot. Any other mode runs the stone bot, where "white"
    /// selects white stones and everything else selects blue. Cancellation ends the loop without an
    /// event.
    /// </summary>
    private async Task RunAlchemyQueueAsync(List<AlchemyQueueGoal> goals, CancellationToken ct)
    {
        // Client and bots are copied into locals once, so Stop clearing _client later does not
        // affect this run.
        var client = _client;
        var alchemyBot = _alchemyBot;
        var stoneBot = _stoneBot;
        if (client is null || alchemyBot is null || stoneBot is null)
        {
            return;
        }

        try
        {
            for (var index = 0; index < goals.Count && !ct.IsCancellationRequested; index++)
            {
                var goal = goals[index];
                var item = client.CharInfo.MainInventory.GetItem((byte)goal.TargetSlot);
                if (item is null)
                {
                    Emit("log", new { message = $"[AlchemyQueue] Goal {index + 1} skipped: slot {goal.TargetSlot} is empty." });
                    continue;
                }

                Emit("log", new { message = $"[AlchemyQueue] Goal {index + 1}/{goals.Count}: {DescribeAlchemyGoal(goal, item.DisplayName)}" });
                if (goal.Mode == "plus")
                {
                    // Start resets the plus bot's attempt counter to 0, so every goal counts its
                    // attempt limit from 0.
                    var startAttempts = 0;
                    // Values are clamped, not rejected. A missing TargetPlus becomes 1, anything
                    // above 30 becomes 30, and each stone threshold is kept between 0 and 30.
                    alchemyBot.Start(new AlchemyRunConfig
                    {
                        TargetSlot = (byte)goal.TargetSlot,
                        TargetPlus = (byte)Math.Clamp(goal.TargetPlus ?? 1, 1, 30),
                        UseLuckyPowder = goal.UseLuckyPowder,
                        UseLuckyMagicPowder = goal.UseLuckyMagicPowder,
                        UseLuckStone = goal.UseLuckStone,
                        UseSteadyStone = goal.UseSteadyStone,
                        UseImmortalStone = goal.UseImmortalStone,
                        UseAstralStone = goal.UseAstralStone,
                        LuckyPowderFrom = (byte)Math.Clamp(goal.LuckyPowderFrom, 0, 30),
                        LuckyMagicPowderFrom = (byte)Math.Clamp(goal.LuckyMagicPowderFrom, 0, 30),
                        LuckFrom = (byte)Math.Clamp(goal.LuckFrom, 0, 30),
                        SteadyFrom = (byte)Math.Clamp(goal.SteadyFrom, 0, 30),
                        ImmortalFrom = (byte)Math.Clamp(goal.ImmortalFrom, 0, 30),
                        AstralFrom = (byte)Math.Clamp(goal.AstralFrom, 0, 30),
                        DelayMs = goal.DelayMs
                    });
                    await WaitForPlusGoalAsync(goal, startAttempts, ct);
                }
                else
                {
                    // A missing TargetPercent means 100, and the value is clamped to 1..100. A
                    // missing stat group is passed as empty text.
                    stoneBot.Start(new StoneRunConfig
                    {
                        TargetSlot = (byte)goal.TargetSlot,
                        Kind = goal.Mode == "white" ? StoneKind.White : StoneKind.Blue,
                        Group = goal.StatGroup ?? string.Empty,
                        TargetPercent = Math.Clamp(goal.TargetPercent ?? 100, 1, 100),
                        DelayMs = goal.DelayMs
                    });
                    await WaitForStoneGoalAsync(goal, ct);
                }
            }

            // The finished message is skipped when the queue was cancelled.
            if (!ct.IsCancellationRequested)
            {
                Emit("log", new { message = "[AlchemyQueue] Queue finished." });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure ends the queue with an error event, and the remaining goals are
            // not run.
            Emit("error", new { message = "Alchemy Queue Fehler: " + ex.Message });
        }
    }

    /// <summary>
    /// Polls every 500 ms until the plus bot stops itself or the queue is cancelled. MaxAttempts
    /// counts from the baseline, which is 0 since Start resets the counter: with a limit of 50,
    /// the bot is stopped once Attempts reaches 50. A null or non-positive limit means no limit.
    /// </summary>
    private async Task WaitForPlusGoalAsync(AlchemyQueueGoal goal, int startAttempts, CancellationToken ct)
    {
        var bot = _alchemyBot;
        if (bot is null)
        {
            return;
        }

        while (bot.IsRunning && !ct.IsCancellationRequested)
        {
            if (goal.MaxAttempts is > 0 && bot.Attempts - startAttempts >= goal.MaxAttempts.Value)
            {
                bot.Stop("Max attempts reached for " + goal.TargetItemName + ".");
                break;
            }
            // Cancelling the token makes this delay throw OperationCanceledException, which the
            // queue runner swallows.
            await Task.Delay(500, ct);
        }
    }

    /// <summary>
    /// Polls like the plus wait, but checks the limit against the stone bot's counter directly,
    /// with no baseline.
    /// </summary>
    private async Task WaitForStoneGoalAsync(AlchemyQueueGoal goal, CancellationToken ct)
    {
        var bot = _stoneBot;
        if (bot is null)
        {
            return;
        }

        while (bot.IsRunning && !ct.IsCancellationRequested)
        {
            if (goal.MaxAttempts is > 0 && bot.Attempts >= goal.MaxAttempts.Value)
            {
                bot.Stop($"Max attempts reached for {goal.TargetItemName} {goal.StatGroup}.");
                break;
            }
            await Task.Delay(500, ct);
        }
    }

    /// <summary>
    /// Cancels the queue task, stops both bots with the reason as their log text, and drops the
    /// token source. Exceptions from Cancel are ignored. Every reference is null-checked, so this
    /// also runs when no queue exists.
    /// </summary>
    private void StopAlchemyQueue(string reason)
    {
        try
        {
            _alchemyQueueCts?.Cancel();
        }
        catch
        {
        }
        _alchemyBot?.Stop(reason);
        _stoneBot?.Stop(reason);
        _alchemyQueueCts = null;
    }

    /// <summary>
    /// Requires a started runtime and a nonzero mob id. Any previous test is stopped and its drops
    /// cleared before the new settings apply. Settings are clamped: total spawns 1..1000000, batch
    /// 1..250, delay 100..60000 ms. A batch of 500 becomes 250 and a delay of 0 becomes 100. The
    /// state is emitted at once after starting.
    /// </summary>
    private void StartDropTest(DropTestRequest request)
    {
        if (_client is null || _dropTestBot is null)
        {
            throw new InvalidOperationException("Runtime ist nicht gestartet.");
        }

        if (request.MobRefObjId == 0)
        {
            throw new InvalidOperationException("Droprate-Test Mob fehlt.");
        }

        _dropTestBot.Stop();
        _dropTestBot.ClearDrops();
        _dropTestBot.MobRefObjId = request.MobRefObjId;
        // Without a name, the mob is labelled from its id, such as "Mob 1234".
        _dropTestBot.MobName = string.IsNullOrWhiteSpace(request.MobName) ? $"Mob {request.MobRefObjId}" : request.MobName.Trim();
        _dropTestBot.TotalSpawnCount = Math.Clamp(request.TotalSpawnCount, 1, 1000000);
        _dropTestBot.BatchSize = (ushort)Math.Clamp(request.BatchSize, 1, 250);
        _dropTestBot.DelayMs = Math.Clamp(request.DelayMs, 100, 60000);
        _dropTestBot.Start(_client);
        EmitDropTestState();
    }

    /// <summary>
    /// Emits the state after stopping, so the parent sees the stopped state. Before any start there
    /// is no bot and nothing is emitted.
    /// </summary>
    private void StopDropTest()
    {
        _dropTestBot?.Stop();
        EmitDropTestState();
    }

    /// <summary>
    /// Sends drop-test progress and the accumulated drop list. It is called from bot callbacks as
    /// well as from command handlers, so it always reads the bot's current values.
    /// </summary>
    private void EmitDropTestState()
    {
        var bot = _dropTestBot;
        if (bot is null)
        {
            return;
        }

        Emit("dropTest", new RuntimeDropTestState(
            bot.IsRunning,
            bot.MobRefObjId,
            bot.MobName,
            bot.TotalSpawnCount,
            bot.BatchSize,
            bot.DelayMs,
            bot.SpawnedSoFar,
            bot.TotalDrops,
            bot.StatusMessage,
            bot.GetDrops().Select(drop => new RuntimeDropEntry(drop.RefObjId, drop.ItemName, drop.CodeName, drop.Quantity)).ToList()));
    }

    /// <summary>
    /// Reports both upgrade bots together. A bot that does not exist is sent as null, which the
    /// serializer drops.
    /// </summary>
    private void EmitAlchemyState()
    {
        Emit("alchemy", new
        {
            plus = _alchemyBot is null ? null : new
            {
                _alchemyBot.IsRunning,
                _alchemyBot.Status,
                _alchemyBot.Attempts,
                _alchemyBot.Successes,
                _alchemyBot.Failures,
                _alchemyBot.Destroys
            },
            stats = _stoneBot is null ? null : new
            {
                _stoneBot.IsRunning,
                _stoneBot.Status,
                _stoneBot.Attempts
            }
        });
    }

    /// <summary>
    /// Builds the log text for a goal, preferring the goal's item name over the current slot name,
    /// as in "Blade -&gt; +7". For stat goals the label falls back to the stat group code.
    /// </summary>
    private static string DescribeAlchemyGoal(AlchemyQueueGoal goal, string currentName)
    {
        var title = string.IsNullOrWhiteSpace(goal.TargetItemName) ? currentName : goal.TargetItemName;
        return goal.Mode switch
        {
            "plus" => $"{title} -> +{goal.TargetPlus}",
            "white" => $"{title} -> {goal.StatLabel ?? goal.StatGroup} {goal.TargetPercent}%",
            "blue" => $"{title} -> {goal.StatLabel ?? goal.StatGroup} {goal.TargetPercent}%",
            _ => title
        };
    }

    private static uint ReadVarianceSlot(InventoryItem item, RefObjItem refItem, string group)
    {
        var slot = MagicStoneBot.ResolveVarianceSlot(refItem, group);
        if (slot == 255) return 0;
        var shift = slot * 5;
        var mask = 0x1FUL << shift;
        return (uint)((item.Variance & mask) >> shift);
    }

    /// <summary>
    /// Collapses detailed client states into the coarse login statuses reported to the parent. Any
    /// state not listed here becomes "connecting".
    /// </summary>
    private static string MapState(ClientState state) => state switch
    {
        ClientState.Disconnected => "offline",
        ClientState.Connecting or ClientState.GatewayConnected or ClientState.WaitVersion or ClientState.Handshaking or ClientState.Identified => "gateway",
        ClientState.ServerListReceived or ClientState.PatchListReceived => "gateway",
        ClientState.LoggedIn or ClientState.CharacterListReceived or ClientState.ConnectingToAgent => "agent",
        ClientState.AgentConnected or ClientState.AgentAuthenticated or ClientState.CharacterSelecting => "character-list",
        ClientState.InGame => "in-game",
        _ => "connecting"
    };

    /// <summary>
    /// Stops the queue and the drop test, cancels the shutdown source and disconnects. Each step is
    /// guarded, so one failure does not skip the rest. Clearing _client afterwards lets a new start
    /// command succeed, and the bots stay assigned until the next start replaces them.
    /// </summary>
    private void Stop()
    {
        StopAlchemyQueue("Runtime stopped.");
        try { _dropTestBot?.Stop(); } catch { }
        try { _shutdown.Cancel(); } catch { }
        try { _client?.Disconnect(); } catch { }
        _client = null;
    }

    /// <summary>
    /// Wraps the payload in a typed envelope and writes it as one line. Serialization happens
    /// outside the lock, and the flush inside the lock makes each event reach the parent
    /// immediately.
    /// </summary>
    private void Emit(string type, object payload)
    {
        var json = JsonSerializer.Serialize(new WorkerEvent(type, payload), JsonOptions);
        lock (_writeLock)
        {
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }
    }
}
