/*
 * A clientless game client. Start connects to the gateway on a background task: handshake,
 * identity, version check (an "update needed" answer with a newer version is taken once, with one
 * reconnect), server list, login and PIN. The gateway then hands over to the agent: login, character
 * list, selection and character data, after which the client is in game and follows spawns,
 * movement, chat and alchemy results. Every packet is handled on the receive task, and the events
 * are raised there; the Send methods may be called from any thread.
 */
using System.Net.Sockets;
using Legacy_Clientless.GameData;
using Legacy_Clientless.Models;
using Legacy_Clientless.Network.SecurityApi;

namespace Legacy_Clientless.Network
{
    /// <summary>
    /// The entity list is locked because callers read it while the receive task writes it; the
    /// connection fields are instead compared by reference, so a receive task can tell that its
    /// connection has been replaced.
    /// </summary>
    public class SilkroadClient
    {
        /// <summary>
        /// The open connection's framing; null while none is open. The worker's stall commands
        /// call its Send by reflection.
        /// </summary>
        private Security? _security;
        /// <summary>
        /// The connection being opened or open; a receive task whose connection is no longer this
        /// one ends without touching the client.
        /// </summary>
        private TcpClient? _tcp;
        /// <summary>
        /// True while the current connection is to the agent; HandleIdentity reads it to choose
        /// between the agent login and the gateway version check.
        /// </summary>
        private bool _agent;
        /// <summary>
        /// Cancelled by Disconnect and replaced by Start; each connection takes the token current
        /// when it opens, so the gateway reconnect for a version update shares the token of the
        /// Start that began it.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Spawned entities keyed by unique id; a second spawn with the same id replaces the first.
        /// Every access locks it because GetEntities runs on callers' threads.
        /// </summary>
        private readonly Dictionary<uint, SpawnedEntity> _entities = new();
        /// <summary>
        /// Set once the gateway's version has been taken, so a second "update needed" fails.
        /// </summary>
        private bool _versionUpdated;
        /// <summary>
        /// Taken from the gateway's successful login answer and sent back as the first field of the
        /// agent login.
        /// </summary>
        private uint _agentToken;
        /// <summary>
        /// Incremented before each chat send, so the first message carries 1; as a byte it wraps
        /// from 255 to 0.
        /// </summary>
        private byte _chatIndex;
        /// <summary>
        /// The kind (1 spawn, 2 despawn) of the group spawn that 0x3017 opened.
        /// </summary>
        private byte _groupType;
        /// <summary>
        /// How many entries the following 0x3019 body holds; it keeps its value until the next
        /// 0x3017.
        /// </summary>
        private int _groupCount;

        public string GatewayIp { get; set; } = "127.0.0.1";
        public int GatewayPort { get; set; }
        /// <summary>
        /// Written into the version packet, the gateway login and the agent login.
        /// </summary>
        public byte Locale { get; set; }
        /// <summary>
        /// Sent in the version check; HandleVersion may raise it to the gateway's version, and
        /// Start does not reset the raised value.
        /// </summary>
        public uint ClientVersion { get; set; }
        /// <summary>
        /// 1 or more logs every packet's direction and opcode.
        /// </summary>
        public int DebugLevel { get; set; }
        public Account CurrentAccount { get; set; } = new();
        /// <summary>
        /// Without it, item names fall back to ID_ and the id, and entities get no name or record.
        /// </summary>
        public GameReferenceManager? GameData { get; set; }
        /// <summary>
        /// While set, every spawned Drop is also reported through OnDropTestItemSpawned.
        /// </summary>
        public bool DropTestActive { get; set; }
        /// <summary>
        /// Changed only through SetState, which raises OnStateChanged on every call, even when the
        /// state is the same.
        /// </summary>
        public ClientState State { get; private set; } = ClientState.Disconnected;
        public CharInfo CharInfo { get; } = new();

        public event Action<string>? OnLog;
        public event Action<ClientState>? OnStateChanged;
        public event Action<List<ServerInfo>>? OnServerListReceived;
        public event Action<List<CharacterListEntry>>? OnCharacterListReceived;
        public event Action? OnLoginSuccess;
        /// <summary>
        /// Carries the reason of every Fail, raised just before the client disconnects.
        /// </summary>
        public event Action<string>? OnLoginFailed;
        /// <summary>
        /// Raised once per change to Disconnected; calling Disconnect again while already
        /// disconnected raises nothing.
        /// </summary>
        public event Action? OnDisconnected;
        public event Action? OnInGame;
        public event Action<CharInfo>? OnCharacterInfoUpdated;
        public event Action? OnInventoryUpdated;
        /// <summary>
        /// Raised for single spawns (0x3015) only; entities from a group spawn are added silently
        /// and announced together through OnEntitiesChanged.
        /// </summary>
        public event Action<SpawnedEntity>? OnEntitySpawned;
        public event Action<uint>? OnEntityDespawned;
        public event Action? OnEntitiesChanged;
        public event Action<uint, EntityPosition>? OnEntityMoved;
        public event Action<ChatMessage>? OnChatMessage;
        /// <summary>
        /// Success, whether the item was destroyed, and the target slot.
        /// </summary>
        public event Action<bool, bool, byte>? OnAlchemyResult;
        public event Action<SpawnedEntity>? OnDropTestItemSpawned;

        /// <summary>
        /// Connects to the gateway on a background task and returns at once.
        /// </summary>
        public void Start()
        {
            // A fresh source is needed because Disconnect leaves the previous one cancelled, and
            // every connection takes its token from here.
            _cts = new CancellationTokenSource();
            // Reset so that each Start may again take one newer version from the gateway.
            _versionUpdated = false;
            Connect(GatewayIp, GatewayPort, false);
        }

        public void Disconnect()
        {
            // Cancelling first ends the receive task's pending connect or read; its catch filter
            // then treats the failure as expected and logs nothing.
            _cts.Cancel();
            CloseConnection();
            lock (_entities)
            {
                _entities.Clear();
            }
            // The early return keeps the state change and OnDisconnected from repeating when
            // Disconnect is called again.
            if (State == ClientState.Disconnected) return;
            SetState(ClientState.Disconnected);
            OnDisconnected?.Invoke();
        }

        public List<SpawnedEntity> GetEntities()
        {
            lock (_entities)
            {
                // A snapshot, so callers may enumerate it while spawns keep arriving.
                return _entities.Values.ToList();
            }
        }

        public void SendMove(ushort regionId, short x, short y, short z)
        {
            // Coordinates go out as their 16-bit patterns: a short of -5 is written as 0xFFFB, and
            // HandleMovement casts such values back to short.
            var packet = new Packet(0x7021);
            packet.WriteByte(1);
            packet.WriteUShort(regionId);
            packet.WriteUShort((ushort)x);
            packet.WriteUShort((ushort)y);
            packet.WriteUShort((ushort)z);
            Send(packet);
        }

        /// <summary>
        /// The receiver is written only for private messages.
        /// </summary>
        public void SendChat(ChatType type, string message, string? receiver)
        {
            var packet = new Packet(0x7025);
            packet.WriteByte((byte)type);
            // Pre-increment, so the index changes with every message sent.
            packet.WriteByte(++_chatIndex);
            // A null receiver is written as an empty name; for other chat types no receiver field
            // is written at all.
            if (type == ChatType.Private) packet.WriteAscii(receiver ?? string.Empty);
            packet.WriteUnicode(message);
            Send(packet);
        }

        public void SendAlchemyFuse(byte targetSlot, byte elixirSlot, byte? powderSlot)
        {
            var packet = new Packet(0x7150);
            // The payload is 2, 3, the number of slots that follow, then the slots: target 13,
            // elixir 20 and powder 21 give 02 03 03 0D 14 15; without powder it is 02 03 02 0D 14.
            packet.WriteByte(2);
            packet.WriteByte(3);
            packet.WriteByte(powderSlot.HasValue ? (byte)3 : (byte)2);
            packet.WriteByte(targetSlot);
            packet.WriteByte(elixirSlot);
            if (powderSlot.HasValue) packet.WriteByte(powderSlot.Value);
            Send(packet);
        }

        public void SendMagicStoneFuse(byte targetSlot, byte stoneSlot) => SendStoneFuse(4, targetSlot, stoneSlot);

        public void SendAttributeStoneFuse(byte targetSlot, byte stoneSlot) => SendStoneFuse(5, targetSlot, stoneSlot);

        /// <summary>
        /// One layout for both stone kinds: 2, the kind (4 for magic stones, 5 for attribute
        /// stones), 2, then the target slot and the stone slot.
        /// </summary>
        private void SendStoneFuse(byte kind, byte targetSlot, byte stoneSlot)
        {
            var packet = new Packet(0x7151);
            packet.WriteByte(2);
            packet.WriteByte(kind);
            packet.WriteByte(2);
            packet.WriteByte(targetSlot);
            packet.WriteByte(stoneSlot);
            Send(packet);
        }

        /// <summary>
        /// The GM command 6 spawns count monsters of refObjId at the character.
        /// </summary>
        public void SendGMSpawnMob(uint refObjId, ushort count)
        {
            var packet = new Packet(0x7010);
            // The payload is the ushort command 6, the reference id and the ushort count.
            packet.WriteUShort(6);
            packet.WriteUInt(refObjId);
            packet.WriteUShort(count);
            Send(packet);
        }

        /// <summary>
        /// Throws InvalidOperationException while no connection is open, e.g. after Disconnect or
        /// while a connect is pending, since _security is set only once the TCP connect succeeds.
        /// </summary>
        private void Send(Packet packet) => (_security ?? throw new InvalidOperationException("Not connected.")).Send(packet);

        /// <summary>
        /// Replaces the current connection with a new one to the gateway or the agent and reads
        /// its packets until it closes. A connection lost while it is still the current one
        /// disconnects the client.
        /// </summary>
        private void Connect(string host, int port, bool agent)
        {
            // Closing the old connection ends its receive task: a pending read fails, or the loop
            // finds _tcp changed; either way that task neither logs nor disconnects the client.
            CloseConnection();
            var tcp = new TcpClient();
            // The token is taken now, so a later Start that swaps _cts does not reach this task.
            var ct = _cts.Token;
            _tcp = tcp;
            _agent = agent;
            SetState(agent ? ClientState.ConnectingToAgent : ClientState.Connecting);
            _ = Task.Run(async () =>
            {
                try
                {
                    await tcp.ConnectAsync(host, port, ct);
                    // Tracing is fixed per connection from DebugLevel at connect time; a later
                    // change to DebugLevel only affects the next connection.
                    var security = new Security(tcp.GetStream()) { Trace = DebugLevel >= 1 ? Log : null };
                    // A newer Connect or a Disconnect may have run while the TCP connect was
                    // pending; this connection's Security is then never published.
                    if (_tcp != tcp) return;
                    _security = security;
                    // The agent connection stays at ConnectingToAgent until its identity packet
                    // arrives.
                    if (!agent) SetState(ClientState.GatewayConnected);
                    // _tcp is checked before every read, so a handler that disconnects or
                    // reconnects (Fail, HandleVersion, HandleGatewayLogin) ends this loop after
                    // the current packet; a null packet means the other side closed.
                    while (_tcp == tcp && await security.ReceiveAsync(ct) is { } packet)
                    {
                        Handle(packet);
                    }
                    // Getting here with the connection still current means the server closed it;
                    // the check at the end then disconnects.
                    if (_tcp == tcp) Log((agent ? "Agent" : "Gateway") + " closed the connection.");
                }
                catch (Exception ex) when (_tcp == tcp && !ct.IsCancellationRequested)
                {
                    // Only failures of the current, uncancelled connection are logged; control
                    // then falls through to the disconnect below.
                    Log($"Connection to {host}:{port} failed: {ex.Message}");
                }
                catch (Exception)
                {
                    // A connection that was replaced or cancelled ends quietly.
                }
                // Only a connection that is still current and not cancelled disconnects the
                // client; a replaced or cancelled one leaves the state to whoever replaced it.
                if (_tcp == tcp && !ct.IsCancellationRequested) Disconnect();
            });
        }

        private void CloseConnection()
        {
            // _tcp and _security are cleared before disposing, so the receive task sees the
            // mismatch as soon as its read fails.
            var tcp = _tcp;
            _tcp = null;
            _security = null;
            tcp?.Dispose();
        }

        private void Handle(Packet packet)
        {
            // Opcodes not listed are ignored and their payload is left unread.
            switch (packet.Opcode)
            {
                case Security.HandshakeOpcode: HandleHandshake(packet); break;
                case Security.IdentityOpcode: HandleIdentity(); break;
                case 0xA100: HandleVersion(packet); break;
                case 0xA101: HandleServerList(packet); break;
                case 0xA117: HandlePinAnswer(packet); break;
                case 0xA102: HandleGatewayLogin(packet); break;
                case 0xA103: HandleAgentLogin(packet); break;
                case 0xB007: HandleCharacterList(packet); break;
                case 0xB001: HandleCharacterSelect(packet); break;
                // Empties the inventory and entity list; HandleCharacterData only adds items, so
                // anything left from before would otherwise stay.
                case 0x34A5:
                    CharInfo.MainInventory.Clear();
                    lock (_entities)
                    {
                        _entities.Clear();
                    }
                    break;
                case 0x3013: HandleCharacterData(packet); break;
                case 0x303D:
                    CharInfo.MaxHP = (int)packet.ReadUInt();
                    CharInfo.MaxMP = (int)packet.ReadUInt();
                    OnCharacterInfoUpdated?.Invoke(CharInfo);
                    break;
                // Answers with an empty 0x3012 and only then enters InGame.
                case 0x34A6:
                    Send(new Packet(0x3012));
                    SetState(ClientState.InGame);
                    OnInGame?.Invoke();
                    break;
                case 0x3015:
                    var spawned = AddEntity(packet);
                    OnEntitySpawned?.Invoke(spawned);
                    break;
                case 0x3016:
                    var uniqueId = packet.ReadUInt();
                    RemoveEntity(uniqueId);
                    OnEntityDespawned?.Invoke(uniqueId);
                    break;
                // Opens a group: the type byte (1 spawn, any other value despawn) and the entry
                // count are kept for the 0x3019 body; 0x3018 then raises OnEntitiesChanged.
                case 0x3017:
                    _groupType = packet.ReadByte();
                    _groupCount = packet.ReadUShort();
                    break;
                case 0x3019: HandleGroupSpawnData(packet); break;
                case 0x3018: OnEntitiesChanged?.Invoke(); break;
                case 0xB021: HandleMovement(packet); break;
                case 0xB025: HandleChatAnswer(packet); break;
                case 0x3026:
                    // The timestamp is the local receive time; the payload holds the type byte,
                    // the ascii sender and the unicode text in that order.
                    OnChatMessage?.Invoke(new ChatMessage
                    {
                        Timestamp = DateTime.Now,
                        Type = (ChatType)packet.ReadByte(),
                        Sender = packet.ReadAscii(),
                        Message = packet.ReadUnicode()
                    });
                    break;
                case 0xB150:
                // Both fuse answers share one layout.
                case 0xB151: HandleAlchemyResult(packet); break;
                case 0xB010: LogAnswer("GM spawn", packet); break;
                case 0xB0B1: LogAnswer("[Stallbot] Stall create", packet); break;
                case 0xB0BA: LogAnswer("[Stallbot] Stall update", packet); break;
                case 0xB0B2: LogAnswer("[Stallbot] Stall close", packet); break;
            }
        }

        /// <summary>
        /// Only flags 1 (no security) are supported; anything else closes the connection.
        /// </summary>
        private void HandleHandshake(Packet packet)
        {
            // Any value other than 1 disconnects from inside Handle; the receive loop then finds
            // _tcp cleared and stops.
            var flags = packet.ReadByte();
            if (flags != Security.NoSecurity)
            {
                Log($"Unsupported security flags 0x{flags:X2}; closing the connection.");
                Disconnect();
                return;
            }
            SetState(ClientState.Handshaking);
            // Gateway and agent handshakes answer with the same identity name.
            _security?.SendIdentity("SR_Client");
        }

        private void HandleIdentity()
        {
            if (_agent)
            {
                SetState(ClientState.AgentConnected);
                var login = new Packet(0x6103);
                // The gateway's token comes first, then the same credentials and the locale.
                login.WriteUInt(_agentToken);
                login.WriteAscii(CurrentAccount.Username);
                login.WriteAscii(CurrentAccount.Password);
                login.WriteByte(Locale);
                Send(login);
                return;
            }
            SetState(ClientState.Identified);
            var version = new Packet(0x6100);
            version.WriteByte(Locale);
            version.WriteAscii("SR_Client");
            version.WriteUInt(ClientVersion);
            Send(version);
            // WaitVersion is set right after the send, so Identified is only passed through.
            SetState(ClientState.WaitVersion);
        }

        /// <summary>
        /// "Update needed" (2, 2) carries the server's version: a newer one is taken once and the
        /// gateway is connected again; any other refusal fails the login.
        /// </summary>
        private void HandleVersion(Packet packet)
        {
            // 1 accepts the version and the client sends an empty 0x6101; any other first byte is
            // a refusal whose code follows.
            if (packet.ReadByte() == 1)
            {
                Send(new Packet(0x6101));
                return;
            }
            var code = packet.ReadByte();
            if (code != 2)
            {
                Fail($"Version check refused (code {code}).");
                return;
            }
            var serverVersion = packet.ReadUInt();
            SetState(ClientState.PatchListReceived);
            // Example: client 188, server 190, first time: 190 is taken and the gateway
            // reconnected. A second "update needed" after that reconnect, or a server version of
            // 188 or lower, fails the login.
            if (_versionUpdated || serverVersion <= ClientVersion)
            {
                Fail($"Server requires client version {serverVersion}, this client sent {ClientVersion}.");
                return;
            }
            Log($"Update needed: taking server version {serverVersion} (was {ClientVersion}) and reconnecting.");
            _versionUpdated = true;
            ClientVersion = serverVersion;
            // Runs on the old gateway's receive task; Connect replaces _tcp, so that task stops
            // after this packet while the new connection runs on its own task.
            Connect(GatewayIp, GatewayPort, false);
        }

        private void HandleServerList(Packet packet)
        {
            // The first list, each entry a byte and an ascii name, is read only to be skipped;
            // each list ends at a flag byte other than 1.
            while (packet.ReadByte() == 1)
            {
                packet.ReadByte();
                packet.ReadAscii();
            }
            var servers = new List<ServerInfo>();
            while (packet.ReadByte() == 1)
            {
                var server = new ServerInfo { Id = packet.ReadUShort(), Name = packet.ReadAscii() };
                var current = packet.ReadUShort();
                var capacity = packet.ReadUShort();
                // Status reads e.g. "120/1000"; the byte after the online flag is skipped.
                server.Status = $"{current}/{capacity}";
                server.IsOnline = packet.ReadByte() != 0;
                packet.ReadByte();
                servers.Add(server);
            }
            SetState(ClientState.ServerListReceived);
            OnServerListReceived?.Invoke(servers);
            // Without AutoLogin no login is sent from here.
            if (!CurrentAccount.AutoLogin) return;

            var name = CurrentAccount.ServerName;
            // An empty or blank ServerName takes the first server; otherwise the trimmed name is
            // matched ignoring case, so " Alpha " matches "ALPHA". With an empty list both paths
            // fail below.
            var chosen = string.IsNullOrWhiteSpace(name)
                ? servers.FirstOrDefault()
                : servers.FirstOrDefault(server => server.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (chosen is null)
            {
                Fail($"Server '{name}' is not in the server list.");
                return;
            }
            var login = new Packet(0x6102);
            login.WriteByte(Locale);
            login.WriteAscii(CurrentAccount.Username);
            login.WriteAscii(CurrentAccount.Password);
            login.WriteUShort(chosen.Id);
            Send(login);
        }

        /// <summary>
        /// 1 asks for the PIN, 2 says the PIN sent was wrong.
        /// </summary>
        private void HandlePinAnswer(Packet packet)
        {
            // Any first byte other than 1, such as 2 for a wrong PIN, fails the login.
            if (packet.ReadByte() != 1)
            {
                Fail("PIN was refused by the server.");
                return;
            }
            if (string.IsNullOrEmpty(CurrentAccount.SecondaryPassword))
            {
                Fail("The server asks for a PIN, but none is set.");
                return;
            }
            var pin = new Packet(0x6117);
            pin.WriteAscii(CurrentAccount.SecondaryPassword);
            Send(pin);
        }

        private void HandleGatewayLogin(Packet packet)
        {
            if (packet.ReadByte() == 1)
            {
                // Success carries the agent token, host and port; the client then leaves the
                // gateway for the agent.
                _agentToken = packet.ReadUInt();
                var host = packet.ReadAscii();
                var port = packet.ReadUShort();
                SetState(ClientState.LoggedIn);
                OnLoginSuccess?.Invoke();
                Connect(host, port, true);
                return;
            }
            var code = packet.ReadByte();
            // For code 1 the two uints are read in order, maximum attempts then failed count,
            // because the interpolation evaluates left to right.
            Fail(code switch
            {
                1 => $"Wrong password (max {packet.ReadUInt()} attempts, {packet.ReadUInt()} failed).",
                2 => "Account is blocked.",
                3 => "Account is already online.",
                _ => $"Login refused (code {code})."
            });
        }

        private void HandleAgentLogin(Packet packet)
        {
            // Only a refusal carries a code byte.
            if (packet.ReadByte() != 1)
            {
                Fail($"Agent login refused (code {packet.ReadByte()}).");
                return;
            }
            SetState(ClientState.AgentAuthenticated);
            var request = new Packet(0x7007);
            // 0x7007 with byte 2; the 0xB007 packet is read as the character list.
            request.WriteByte(2);
            Send(request);
        }

        private void HandleCharacterList(Packet packet)
        {
            // Two leading bytes are skipped; then a byte count and, per character, reference id,
            // ascii name and level.
            packet.ReadByte();
            packet.ReadByte();
            var characters = new List<CharacterListEntry>();
            var count = packet.ReadByte();
            for (var i = 0; i < count; i++)
            {
                characters.Add(new CharacterListEntry { RefObjId = packet.ReadUInt(), Name = packet.ReadAscii(), Level = packet.ReadByte() });
            }
            SetState(ClientState.CharacterListReceived);
            OnCharacterListReceived?.Invoke(characters);
            if (!CurrentAccount.AutoLogin) return;

            // A set CharacterName is sent trimmed without checking the list, so a name not on the
            // account is left to the agent to refuse; an empty name takes the first character, and
            // an empty list fails.
            var name = string.IsNullOrWhiteSpace(CurrentAccount.CharacterName) ? characters.FirstOrDefault()?.Name : CurrentAccount.CharacterName.Trim();
            if (name is null)
            {
                Fail("The account has no character.");
                return;
            }
            var select = new Packet(0x7001);
            select.WriteAscii(name);
            Send(select);
            SetState(ClientState.CharacterSelecting);
        }

        private void HandleCharacterSelect(Packet packet)
        {
            // Only a refusal is acted on; success leaves the state at CharacterSelecting until
            // 0x34A6 sets InGame.
            if (packet.ReadByte() != 1) Fail($"Character selection refused (code {packet.ReadUShort()}).");
        }

        private void HandleCharacterData(Packet packet)
        {
            // Fixed field order: a skipped uint, level, gold, HP, MP, a skipped byte, the items,
            // then unique id, position and name. Each item must be read to its last byte, or every
            // later field is misread.
            packet.ReadUInt();
            CharInfo.Level = packet.ReadByte();
            CharInfo.Gold = packet.ReadULong();
            CharInfo.HP = (int)packet.ReadUInt();
            CharInfo.MP = (int)packet.ReadUInt();
            packet.ReadByte();
            var count = packet.ReadByte();
            for (var i = 0; i < count; i++)
            {
                // Items are keyed by slot, so a repeated slot keeps the last item read.
                CharInfo.MainInventory.SetItem(ReadItem(packet));
            }
            CharInfo.UniqueId = packet.ReadUInt();
            CharInfo.RegionId = packet.ReadUShort();
            CharInfo.PosX = packet.ReadFloat();
            CharInfo.PosY = packet.ReadFloat();
            CharInfo.PosZ = packet.ReadFloat();
            CharInfo.Name = packet.ReadAscii();
            OnCharacterInfoUpdated?.Invoke(CharInfo);
        }

        /// <summary>
        /// An item: slot, reference id, the four type ids, then what its kind carries. Names come
        /// from the game data; without it the code name is ID_ and the id.
        /// </summary>
        private InventoryItem ReadItem(Packet packet)
        {
            // The four type ids follow the id: TypeID1 and TypeID4 are skipped, TypeID2 picks the
            // body and TypeID3 is kept.
            var item = new InventoryItem { Slot = packet.ReadByte(), ItemId = packet.ReadUInt() };
            packet.ReadByte();
            var typeId2 = packet.ReadByte();
            item.TypeID3 = packet.ReadByte();
            packet.ReadByte();
            item.IsEquip = typeId2 == 1;
            item.IsStackable = typeId2 == 3;
            // An equipment body is plus, variance, durability, then a byte count of magic options
            // (id, value) and a byte count of binding options (type, slot, id, value).
            if (item.IsEquip)
            {
                item.OptLevel = packet.ReadByte();
                item.Variance = packet.ReadULong();
                item.Durability = packet.ReadUInt();
                var optionCount = packet.ReadByte();
                for (var i = 0; i < optionCount; i++)
                {
                    item.MagicOptions.Add(new ItemMagicOption { Id = packet.ReadUInt(), Value = packet.ReadUInt() });
                }
                var bindingCount = packet.ReadByte();
                for (var i = 0; i < bindingCount; i++)
                {
                    item.BindingOptions.Add(new ItemBindingOption { BindType = packet.ReadByte(), Slot = packet.ReadByte(), Id = packet.ReadUInt(), Value = packet.ReadUInt() });
                }
            }
            else if (item.IsStackable)
            {
                // Types other than 1 and 3 carry nothing after the type ids.
                item.Amount = packet.ReadUShort();
            }
            var record = GameData?.GetRefItem(item.ItemId);
            // E.g. id 3795 without a record gives "ID_3795" as both code name and display name; a
            // record without a name shows its code name.
            item.CodeName = record?.CodeName ?? $"ID_{item.ItemId}";
            item.DisplayName = record?.Name ?? item.CodeName;
            return item;
        }

        /// <summary>
        /// Reads one entity into the list; a Drop that spawns during a drop test is reported.
        /// </summary>
        private SpawnedEntity AddEntity(Packet packet)
        {
            var entity = new SpawnedEntity { RefObjId = packet.ReadUInt() };
            var typeId1 = packet.ReadByte();
            var typeId2 = packet.ReadByte();
            var typeId3 = packet.ReadByte();
            packet.ReadByte();
            // TypeID1 3 is a Drop; 1/2/1 a Monster; 1/1/any a Player; anything else an Npc, e.g.
            // 1/2/2.
            entity.Type = typeId1 == 3 ? EntityType.Drop
                : typeId1 == 1 && typeId2 == 2 && typeId3 == 1 ? EntityType.Monster
                : typeId1 == 1 && typeId2 == 1 ? EntityType.Player
                : EntityType.Npc;
            entity.UniqueId = packet.ReadUInt();
            // Spawn positions are floats, unlike the 16-bit values of movement packets.
            entity.Position = new EntityPosition { RegionId = packet.ReadUShort(), X = packet.ReadFloat(), Y = packet.ReadFloat(), Z = packet.ReadFloat() };
            entity.Record = GameData?.GetRefObj(entity.RefObjId);
            entity.Name = entity.Record?.Name;
            lock (_entities)
            {
                _entities[entity.UniqueId] = entity;
            }
            // The drop-test report comes after the entity is stored, so handlers already find it
            // in the list.
            if (entity.Type == EntityType.Drop && DropTestActive) OnDropTestItemSpawned?.Invoke(entity);
            return entity;
        }

        /// <summary>
        /// The body of a group spawn: as many entities, or unique ids to despawn, as 0x3017 said.
        /// </summary>
        private void HandleGroupSpawnData(Packet packet)
        {
            // Group type 1 reads whole entities, any other type unique ids; entries handled here
            // raise neither OnEntitySpawned nor OnEntityDespawned.
            for (var i = 0; i < _groupCount; i++)
            {
                if (_groupType == 1)
                {
                    AddEntity(packet);
                    continue;
                }
                RemoveEntity(packet.ReadUInt());
            }
        }

        private void RemoveEntity(uint uniqueId)
        {
            lock (_entities)
            {
                _entities.Remove(uniqueId);
            }
        }

        private void HandleMovement(Packet packet)
        {
            var uniqueId = packet.ReadUInt();
            // The byte after the unique id is skipped; the coordinates are 16-bit values read back
            // as signed.
            packet.ReadByte();
            var position = new EntityPosition
            {
                RegionId = packet.ReadUShort(),
                X = (short)packet.ReadUShort(),
                Y = (short)packet.ReadUShort(),
                Z = (short)packet.ReadUShort()
            };
            // The own character is tracked in CharInfo, not in the entity list, so it returns
            // before the lookup.
            if (uniqueId == CharInfo.UniqueId)
            {
                CharInfo.RegionId = position.RegionId;
                CharInfo.PosX = position.X;
                CharInfo.PosY = position.Y;
                CharInfo.PosZ = position.Z;
                OnCharacterInfoUpdated?.Invoke(CharInfo);
                return;
            }
            lock (_entities)
            {
                // Movement of an entity not in the list is dropped without an event.
                if (!_entities.TryGetValue(uniqueId, out var entity)) return;
                entity.Position = position;
            }
            OnEntityMoved?.Invoke(uniqueId, position);
        }

        private void HandleChatAnswer(Packet packet)
        {
            var success = packet.ReadByte() == 1;
            var type = (ChatType)packet.ReadByte();
            packet.ReadByte();
            // The code is read only on refusal, since the conditional evaluates just the chosen
            // branch.
            Log(success ? $"Chat {type} sent." : $"Chat {type} refused (code {packet.ReadUShort()}).");
        }

        /// <summary>
        /// Success or failure, destroyed, the target slot and, unless destroyed, the target as it
        /// is now; then the consumed stacks with their new amounts, 0 removing the stack.
        /// </summary>
        private void HandleAlchemyResult(Packet packet)
        {
            var success = packet.ReadByte() == 1;
            var destroyed = packet.ReadByte() != 0;
            var slot = packet.ReadByte();
            var inventory = CharInfo.MainInventory;
            // A destroyed target is removed by the slot read here; a surviving target is stored
            // under the slot in its own item body, which ReadItem reads.
            if (destroyed) inventory.RemoveItem(slot);
            else inventory.SetItem(ReadItem(packet));
            var count = packet.ReadByte();
            for (var i = 0; i < count; i++)
            {
                var stackSlot = packet.ReadByte();
                var amount = packet.ReadUShort();
                var stack = inventory.GetItem(stackSlot);
                // Amount 0 removes the stack; any other amount updates the stored item in place,
                // and a slot with no item is skipped.
                if (amount == 0) inventory.RemoveItem(stackSlot);
                else if (stack is not null) stack.Amount = amount;
            }
            // The inventory event comes first, so OnAlchemyResult handlers see the updated
            // inventory.
            OnInventoryUpdated?.Invoke();
            OnAlchemyResult?.Invoke(success, destroyed, slot);
        }

        /// <summary>
        /// Logs an answer of the form 1 (with an optional byte) or 2 with a ushort code.
        /// </summary>
        private void LogAnswer(string what, Packet packet)
        {
            // After a 1 any optional byte is left unread; the code is read only for refusals.
            Log(packet.ReadByte() == 1 ? $"{what} accepted." : $"{what} refused (code {packet.ReadUShort()}).");
        }

        private void Fail(string message)
        {
            // The event fires before Disconnect, so handlers still see the state the login failed
            // in.
            OnLoginFailed?.Invoke(message);
            Disconnect();
        }

        private void SetState(ClientState state)
        {
            State = state;
            // Raised on every call, on whichever thread made it.
            OnStateChanged?.Invoke(state);
        }

        /// <summary>
        /// Without a handler the message is dropped.
        /// </summary>
        private void Log(string message) => OnLog?.Invoke(message);
    }
}
