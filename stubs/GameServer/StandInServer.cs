/*
 * Stand-in for the game's gateway and agent servers, which this machine lacks: it speaks the
 * client's protocol through the same Packet and Security classes and plays the world of
 * world.json by plain rules, with one seeded random for every roll. All requests are handled
 * under one lock, and each handled request prints one line.
 */
using System.Net;
using System.Net.Sockets;
using Legacy_Clientless.Bot;
using Legacy_Clientless.GameData;
using Legacy_Clientless.Network.SecurityApi;

namespace GameServer;

/// <summary>
/// Each accepted connection gets a Session, is sent the handshake and identity first, and then has
/// every received packet dispatched by opcode under the world lock; unknown opcodes get no answer.
/// A gateway login hands out a random token mapped to the account, and agent login removes it, so
/// each token works once. Entering the game adds the session to the in-game list, which feeds the
/// server list's player count, the already-online check and chat delivery; a disconnect removes it.
/// Unique ids count up from 1000: monsters first, then characters, then GM drops.
/// </summary>
public sealed class StandInServer
{
    private sealed class Session(Security security, bool agent)
    {
        public Security Security { get; } = security;
        public bool Agent { get; } = agent;
        public WorldAccount? Account { get; set; }
        public WorldCharacter? Character { get; set; }
        public Stall? Stall { get; set; }
        public string Name => Character?.Name ?? Account?.User ?? (Agent ? "agent" : "gateway");
    }

    private sealed class Stall(string name)
    {
        public string Name { get; } = name;
        public string Welcome { get; set; } = string.Empty;
        public bool Open { get; set; }
        public Dictionary<byte, (byte InventorySlot, ushort Quantity, ulong Price)> Slots { get; } = new();
    }

    private readonly World _world;
    private readonly GameReferenceManager _data;
    private readonly Random _random;
    private readonly Dictionary<uint, WorldAccount> _tokens = new();
    private readonly List<Session> _inGame = new();
    private uint _nextUniqueId = 1000;
    private TcpListener? _gateway;
    private TcpListener? _agent;

    public Action<string> Print { get; set; } = Console.WriteLine;
    public int GatewayPort => ((IPEndPoint)_gateway!.LocalEndpoint).Port;
    public int AgentPort => ((IPEndPoint)_agent!.LocalEndpoint).Port;

    public StandInServer(World world, GameReferenceManager data)
    {
        _world = world;
        _data = data;
        _random = new Random(world.Seed);
        foreach (var monster in world.Monsters) monster.UniqueId = _nextUniqueId++;
        foreach (var character in world.Accounts.SelectMany(account => account.Characters)) character.UniqueId = _nextUniqueId++;
    }

    /// <summary>
    /// Opens the gateway and agent listeners on the world's host and ports (0: any free port).
    /// </summary>
    public void Start()
    {
        _gateway = Listen(_world.GatewayPort, false);
        _agent = Listen(_world.AgentPort, true);
        Print($"Gateway on {_world.Host}:{GatewayPort}, agent on {_world.Host}:{AgentPort}");
    }

    public void Stop()
    {
        _gateway?.Stop();
        _agent?.Stop();
    }

    private TcpListener Listen(int port, bool agent)
    {
        var listener = new TcpListener(IPAddress.Parse(_world.Host), port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => ServeAsync(tcp, agent));
            }
        });
        return listener;
    }

    private async Task ServeAsync(TcpClient tcp, bool agent)
    {
        using var _ = tcp;
        var session = new Session(new Security(tcp.GetStream()), agent);
        try
        {
            session.Security.Send(new Packet(Security.HandshakeOpcode, [Security.NoSecurity]));
            session.Security.SendIdentity(agent ? "AgentServer" : "GatewayServer");
            while (await session.Security.ReceiveAsync(CancellationToken.None) is { } packet)
            {
                lock (_world) Handle(session, packet);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
        lock (_world)
        {
            if (_inGame.Remove(session)) Print($"[{session.Name}] left the game");
        }
    }

    private void Handle(Session session, Packet packet)
    {
        switch (packet.Opcode)
        {
            case 0x6100: CheckVersion(session, packet); break;
            case 0x6101: SendServerList(session); break;
            case 0x6102: GatewayLogin(session, packet); break;
            case 0x6117: CheckPin(session, packet); break;
            case 0x6103: AgentLogin(session, packet); break;
            case 0x7007: SendCharacterList(session); break;
            case 0x7001: SelectCharacter(session, packet); break;
            case 0x3012: EnterGame(session); break;
            case 0x7021: Move(session, packet); break;
            case 0x7025: Chat(session, packet); break;
            case 0x7150: Reinforce(session, packet); break;
            case 0x7151: FuseStone(session, packet); break;
            case 0x7010: GmCommand(session, packet); break;
            case 0x70B1: CreateStall(session, packet); break;
            case 0x70BA: UpdateStall(session, packet); break;
            case 0x70B2: CloseStall(session); break;
        }
    }

    private static void Answer(Session session, ushort opcode, params byte[] payload) => session.Security.Send(new Packet(opcode, payload));

    private static void Refuse(Session session, ushort opcode, ushort code)
    {
        var packet = new Packet(opcode);
        packet.WriteByte(2);
        packet.WriteUShort(code);
        session.Security.Send(packet);
    }

    private void CheckVersion(Session session, Packet packet)
    {
        packet.ReadByte();
        packet.ReadAscii();
        var version = packet.ReadUInt();
        if (version == _world.Version)
        {
            Print($"[gateway] version {version} accepted");
            Answer(session, 0xA100, 1);
            return;
        }
        Print($"[gateway] version {version} refused: update to {_world.Version}");
        var answer = new Packet(0xA100);
        answer.WriteByte(2);
        answer.WriteByte(2);
        answer.WriteUInt(_world.Version);
        session.Security.Send(answer);
    }

    private void SendServerList(Session session)
    {
        var packet = new Packet(0xA101);
        packet.WriteByte(1);
        packet.WriteByte(1);
        packet.WriteAscii("Stand-in farm");
        packet.WriteByte(0);
        foreach (var server in _world.Servers)
        {
            packet.WriteByte(1);
            packet.WriteUShort(server.Id);
            packet.WriteAscii(server.Name);
            packet.WriteUShort((ushort)_inGame.Count);
            packet.WriteUShort(server.Capacity);
            packet.WriteByte(1);
            packet.WriteByte(1);
        }
        packet.WriteByte(0);
        session.Security.Send(packet);
        Print($"[gateway] server list sent ({_world.Servers.Count})");
    }

    /// <summary>
    /// A wrong password counts a failure; from the world's maximum on the account is blocked. An
    /// account with a PIN is asked for it before the agent is named.
    /// </summary>
    private void GatewayLogin(Session session, Packet packet)
    {
        packet.ReadByte();
        var user = packet.ReadAscii();
        var password = packet.ReadAscii();
        var account = _world.Accounts.FirstOrDefault(candidate => candidate.User == user);
        var answer = new Packet(0xA102);
        answer.WriteByte(2);
        if (account is not null && account.Failures >= _world.MaxPasswordFailures)
        {
            answer.WriteByte(2);
            Print($"[gateway] login {user}: blocked");
        }
        else if (account is null || account.Password != password)
        {
            if (account is not null) account.Failures++;
            answer.WriteByte(1);
            answer.WriteUInt((uint)_world.MaxPasswordFailures);
            answer.WriteUInt((uint)(account?.Failures ?? 1));
            Print($"[gateway] login {user}: wrong password");
        }
        else if (_inGame.Any(other => other.Account == account))
        {
            answer.WriteByte(3);
            Print($"[gateway] login {user}: already online");
        }
        else
        {
            account.Failures = 0;
            session.Account = account;
            if (!string.IsNullOrEmpty(account.Pin))
            {
                Print($"[gateway] login {user}: PIN asked");
                Answer(session, 0xA117, 1);
                return;
            }
            GrantAgent(session);
            return;
        }
        session.Security.Send(answer);
    }

    private void CheckPin(Session session, Packet packet)
    {
        if (session.Account is null) return;
        if (packet.ReadAscii() != session.Account.Pin)
        {
            Print($"[gateway] PIN of {session.Account.User} wrong");
            Answer(session, 0xA117, 2);
            return;
        }
        GrantAgent(session);
    }

    private void GrantAgent(Session session)
    {
        var token = (uint)_random.Next(1, int.MaxValue);
        _tokens[token] = session.Account!;
        var answer = new Packet(0xA102);
        answer.WriteByte(1);
        answer.WriteUInt(token);
        answer.WriteAscii(_world.Host);
        answer.WriteUShort((ushort)AgentPort);
        session.Security.Send(answer);
        Print($"[gateway] login {session.Account!.User}: agent token issued");
    }

    private void AgentLogin(Session session, Packet packet)
    {
        var token = packet.ReadUInt();
        var user = packet.ReadAscii();
        var password = packet.ReadAscii();
        if (!_tokens.Remove(token, out var account) || account.User != user || account.Password != password)
        {
            Print($"[agent] login {user}: refused");
            Answer(session, 0xA103, 2, 1);
            return;
        }
        session.Account = account;
        Print($"[agent] login {user}: accepted");
        Answer(session, 0xA103, 1);
    }

    private void SendCharacterList(Session session)
    {
        if (session.Account is null) return;
        var packet = new Packet(0xB007);
        packet.WriteByte(2);
        packet.WriteByte(1);
        packet.WriteByte((byte)session.Account.Characters.Count);
        foreach (var character in session.Account.Characters)
        {
            packet.WriteUInt(character.RefObjId);
            packet.WriteAscii(character.Name);
            packet.WriteByte(character.Level);
        }
        session.Security.Send(packet);
        Print($"[{session.Name}] character list sent");
    }

    private void SelectCharacter(Session session, Packet packet)
    {
        var name = packet.ReadAscii();
        var character = session.Account?.Characters.FirstOrDefault(candidate => candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (character is null)
        {
            Print($"[{session.Name}] character {name} refused");
            Refuse(session, 0xB001, 1);
            return;
        }
        session.Character = character;
        Answer(session, 0xB001, 1);
        Answer(session, 0x34A5);
        var data = new Packet(0x3013);
        data.WriteUInt(character.RefObjId);
        data.WriteByte(character.Level);
        data.WriteULong(character.Gold);
        data.WriteUInt(character.Hp);
        data.WriteUInt(character.Mp);
        data.WriteByte(character.InventorySize);
        data.WriteByte((byte)character.Inventory.Count);
        foreach (var item in character.Inventory) WriteItem(data, item);
        data.WriteUInt(character.UniqueId);
        data.WriteUShort(character.Region);
        data.WriteFloat(character.X);
        data.WriteFloat(character.Y);
        data.WriteFloat(character.Z);
        data.WriteAscii(character.Name);
        session.Security.Send(data);
        var stats = new Packet(0x303D);
        stats.WriteUInt(character.MaxHp);
        stats.WriteUInt(character.MaxMp);
        session.Security.Send(stats);
        Answer(session, 0x34A6);
        Print($"[{session.Name}] character selected, data sent");
    }

    /// <summary>
    /// The monsters of the character's region arrive as one group spawn.
    /// </summary>
    private void EnterGame(Session session)
    {
        var character = session.Character;
        if (character is null) return;
        _inGame.Add(session);
        var monsters = _world.Monsters.Where(monster => monster.Region == character.Region).ToList();
        var begin = new Packet(0x3017);
        begin.WriteByte(1);
        begin.WriteUShort((ushort)monsters.Count);
        session.Security.Send(begin);
        var body = new Packet(0x3019);
        foreach (var monster in monsters) WriteEntity(body, monster.RefObjId, monster.UniqueId, monster.Region, monster.X, monster.Y, monster.Z);
        session.Security.Send(body);
        Answer(session, 0x3018);
        Print($"[{session.Name}] in game, {monsters.Count} monster(s) nearby");
    }

    /// <summary>
    /// Sets the position; on a change of region the old region's monsters despawn and the new
    /// one's spawn.
    /// </summary>
    private void Move(Session session, Packet packet)
    {
        var character = session.Character;
        if (character is null) return;
        packet.ReadByte();
        var region = packet.ReadUShort();
        var x = (short)packet.ReadUShort();
        var y = (short)packet.ReadUShort();
        var z = (short)packet.ReadUShort();
        var oldRegion = character.Region;
        (character.Region, character.X, character.Y, character.Z) = (region, x, y, z);
        var answer = new Packet(0xB021);
        answer.WriteUInt(character.UniqueId);
        answer.WriteByte(1);
        answer.WriteUShort(region);
        answer.WriteUShort((ushort)x);
        answer.WriteUShort((ushort)y);
        answer.WriteUShort((ushort)z);
        session.Security.Send(answer);
        Print($"[{session.Name}] moved to region {region} ({x}, {y}, {z})");
        if (oldRegion == region) return;
        foreach (var monster in _world.Monsters.Where(monster => monster.Region == oldRegion))
        {
            var despawn = new Packet(0x3016);
            despawn.WriteUInt(monster.UniqueId);
            session.Security.Send(despawn);
        }
        foreach (var monster in _world.Monsters.Where(monster => monster.Region == region))
        {
            var spawn = new Packet(0x3015);
            WriteEntity(spawn, monster.RefObjId, monster.UniqueId, monster.Region, monster.X, monster.Y, monster.Z);
            session.Security.Send(spawn);
        }
    }

    /// <summary>
    /// A private message goes to the named character when it is in game (oneself included); any
    /// other type goes to every other character in game.
    /// </summary>
    private void Chat(Session session, Packet packet)
    {
        if (session.Character is null) return;
        var type = packet.ReadByte();
        var index = packet.ReadByte();
        var receiver = type == 2 ? packet.ReadAscii() : null;
        var message = packet.ReadUnicode();
        var targets = receiver is null
            ? _inGame.Where(other => other != session).ToList()
            : _inGame.Where(other => other.Character!.Name.Equals(receiver, StringComparison.OrdinalIgnoreCase)).ToList();
        var answer = new Packet(0xB025);
        if (receiver is not null && targets.Count == 0)
        {
            answer.WriteByte(2);
            answer.WriteByte(type);
            answer.WriteByte(index);
            answer.WriteUShort(3);
            session.Security.Send(answer);
            Print($"[{session.Name}] chat to {receiver} refused: not online");
            return;
        }
        answer.WriteByte(1);
        answer.WriteByte(type);
        answer.WriteByte(index);
        session.Security.Send(answer);
        foreach (var target in targets)
        {
            var chat = new Packet(0x3026);
            chat.WriteByte(type);
            chat.WriteAscii(session.Character.Name);
            chat.WriteUnicode(message);
            target.Security.Send(chat);
        }
        Print($"[{session.Name}] chat type {type} to {targets.Count} character(s): {message}");
    }

    /// <summary>
    /// The slots must hold equipment, an elixir of its kind and, if sent, a powder; each material
    /// is consumed, and success by the world's rate raises the plus by one.
    /// </summary>
    private void Reinforce(Session session, Packet packet)
    {
        var character = session.Character;
        if (character is null) return;
        packet.ReadByte();
        packet.ReadByte();
        var count = packet.ReadByte();
        var slots = Enumerable.Range(0, count).Select(_ => packet.ReadByte()).ToList();
        var target = FindEquipment(session, slots[0]);
        if (target is null) return;
        var elixir = count > 1 ? FindStack(character, slots[1], 10, 1) : null;
        var powder = count > 2 ? FindStack(character, slots[2], 10, 2) : null;
        var kind = _data.GetRefItem(target.Item)!.TypeID3 switch { 6 => "WEAPON", 4 => "SHIELD", 5 => "ACCESSARY", _ => "ARMOR" };
        var valid = elixir is not null && _data.GetRefItem(elixir.Item)!.CodeName.Contains("RECIPE_" + kind) && (count < 3 || powder is not null);
        var success = valid && _random.NextDouble() < _world.Rates.Reinforce;
        if (success) target.Plus++;
        var consumed = valid ? new[] { elixir!, powder }.OfType<WorldItem>().ToList() : new List<WorldItem>();
        SendFuseResult(session, 0xB150, success, target, consumed);
        Print($"[{session.Name}] reinforce slot {target.Slot}: {(valid ? success ? "success, now +" + target.Plus : "failure, stays +" + target.Plus : "rejected, materials do not match")}");
    }

    /// <summary>
    /// A magic stone raises the option of its group by one up to the group's maximum at the
    /// item's degree; an attribute stone raises the white stat of its group by one up to 31. A
    /// stone is consumed once it fits the item; at the maximum the fuse fails.
    /// </summary>
    private void FuseStone(Session session, Packet packet)
    {
        var character = session.Character;
        if (character is null) return;
        packet.ReadByte();
        var kind = packet.ReadByte();
        packet.ReadByte();
        var target = FindEquipment(session, packet.ReadByte());
        var stone = FindStack(character, packet.ReadByte(), 11, kind == 4 ? (byte)1 : (byte)2);
        if (target is null) return;
        var refItem = _data.GetRefItem(target.Item)!;
        var group = stone is null ? string.Empty : _data.GetRefItem(stone.Item)!.Desc1;
        bool success;
        string outcome;
        if (kind == 4 && stone is not null && _data.GetMagicOption(group, (byte)refItem.Degree) is { } option)
        {
            var current = target.Options.FirstOrDefault(existing => _data.GetMagicOption(existing.Id)?.Group == group);
            var value = current?.Value ?? 0;
            success = value < option.GetMaxValue() && _random.NextDouble() < _world.Rates.MagicStone;
            if (success && current is null) target.Options.Add(new WorldOption { Id = option.Id, Value = 1 });
            else if (success) current!.Value++;
            outcome = $"{group} {(success ? value + 1 : value)}/{option.GetMaxValue()}";
        }
        else if (kind == 5 && stone is not null && MagicStoneBot.ResolveVarianceSlot(refItem, group) is var slot && slot != 0xFF)
        {
            var shift = slot * 5;
            var value = (uint)((target.Variance >> shift) & 0x1F);
            success = value < 31 && _random.NextDouble() < _world.Rates.AttributeStone;
            if (success) target.Variance += 1UL << shift;
            outcome = $"{group} {(success ? value + 1 : value)}/31";
        }
        else
        {
            SendFuseResult(session, 0xB151, false, target, []);
            Print($"[{session.Name}] stone fuse on slot {target.Slot}: rejected, the stone does not fit");
            return;
        }
        SendFuseResult(session, 0xB151, success, target, [stone]);
        Print($"[{session.Name}] stone fuse on slot {target.Slot}: {(success ? "success" : "failure")}, {outcome}");
    }

    private WorldItem? FindEquipment(Session session, byte slot)
    {
        var item = session.Character!.Inventory.FirstOrDefault(candidate => candidate.Slot == slot);
        if (item is not null && _data.GetRefItem(item.Item)?.TypeID2 == 1) return item;
        Print($"[{session.Name}] fuse rejected: no equipment at slot {slot}");
        return null;
    }

    private WorldItem? FindStack(WorldCharacter character, byte slot, byte typeId3, byte typeId4)
    {
        var item = character.Inventory.FirstOrDefault(candidate => candidate.Slot == slot && candidate.Amount > 0);
        var refItem = item is null ? null : _data.GetRefItem(item.Item);
        return refItem is not null && refItem.TypeID2 == 3 && refItem.TypeID3 == typeId3 && refItem.TypeID4 == typeId4 ? item : null;
    }

    /// <summary>
    /// Consumes one of each material and answers with the target as it is now and the new
    /// amounts; an emptied stack leaves the inventory.
    /// </summary>
    private void SendFuseResult(Session session, ushort opcode, bool success, WorldItem target, List<WorldItem> consumed)
    {
        var packet = new Packet(opcode);
        packet.WriteByte(success ? (byte)1 : (byte)2);
        packet.WriteByte(0);
        packet.WriteByte(target.Slot);
        WriteItem(packet, target);
        packet.WriteByte((byte)consumed.Count);
        foreach (var material in consumed)
        {
            material.Amount--;
            if (material.Amount == 0) session.Character!.Inventory.Remove(material);
            packet.WriteByte(material.Slot);
            packet.WriteUShort(material.Amount);
        }
        session.Security.Send(packet);
    }

    /// <summary>
    /// GM command 6 spawns monsters: for each one its drop table is rolled, and every drop
    /// appears as an item on the ground at the character.
    /// </summary>
    private void GmCommand(Session session, Packet packet)
    {
        var character = session.Character;
        if (character is null) return;
        var command = packet.ReadUShort();
        var refObjId = packet.ReadUInt();
        var count = packet.ReadUShort();
        if (!character.Gm || command != 6)
        {
            Refuse(session, 0xB010, character.Gm ? (ushort)2 : (ushort)1);
            Print($"[{session.Name}] GM command {command} refused");
            return;
        }
        Answer(session, 0xB010, 1);
        var table = _world.Drops.GetValueOrDefault(refObjId) ?? new List<WorldDrop>();
        var drops = 0;
        for (var mob = 0; mob < count; mob++)
        {
            foreach (var drop in table)
            {
                if (_random.NextDouble() >= drop.Chance) continue;
                var spawn = new Packet(0x3015);
                WriteEntity(spawn, drop.Item, _nextUniqueId++, character.Region, character.X, character.Y, character.Z);
                session.Security.Send(spawn);
                drops++;
            }
        }
        Print($"[{session.Name}] GM spawned {count} x {refObjId}: {drops} drop(s)");
    }

    private void CreateStall(Session session, Packet packet)
    {
        var name = packet.ReadUnicode();
        if (session.Character is null || session.Stall is not null)
        {
            Refuse(session, 0xB0B1, 1);
            Print($"[{session.Name}] stall create refused");
            return;
        }
        session.Stall = new Stall(name);
        Answer(session, 0xB0B1, 1);
        Print($"[{session.Name}] stall created: {name}");
    }

    /// <summary>
    /// 1 price, 2 register, 3 remove, 5 open or modify, 6 welcome message. What cannot be (no
    /// stall, an empty inventory slot, more than the stack holds, a stall slot not registered) is
    /// refused.
    /// </summary>
    private void UpdateStall(Session session, Packet packet)
    {
        var stall = session.Stall;
        var operation = packet.ReadByte();
        string? accepted = null;
        if (stall is not null)
        {
            switch (operation)
            {
                case 1:
                    var priceSlot = packet.ReadByte();
                    packet.ReadUShort();
                    var price = packet.ReadULong();
                    if (stall.Slots.TryGetValue(priceSlot, out var entry))
                    {
                        stall.Slots[priceSlot] = entry with { Price = price };
                        accepted = $"stall slot {priceSlot} now costs {price}";
                    }
                    break;
                case 2:
                    var stallSlot = packet.ReadByte();
                    var inventorySlot = packet.ReadByte();
                    var quantity = packet.ReadUShort();
                    var itemPrice = packet.ReadULong();
                    var item = session.Character!.Inventory.FirstOrDefault(candidate => candidate.Slot == inventorySlot);
                    if (item is not null && quantity <= Math.Max(item.Amount, (ushort)1))
                    {
                        stall.Slots[stallSlot] = (inventorySlot, quantity, itemPrice);
                        accepted = $"inventory slot {inventorySlot} x{quantity} in stall slot {stallSlot} for {itemPrice}";
                    }
                    break;
                case 3:
                    var removeSlot = packet.ReadByte();
                    if (stall.Slots.Remove(removeSlot)) accepted = $"stall slot {removeSlot} removed";
                    break;
                case 5:
                    stall.Open = packet.ReadByte() == 1;
                    accepted = stall.Open ? "opened" : "set to modify";
                    break;
                case 6:
                    stall.Welcome = packet.ReadUnicode();
                    accepted = "welcome message: " + stall.Welcome;
                    break;
            }
        }
        if (accepted is null)
        {
            Refuse(session, 0xB0BA, 1);
            Print($"[{session.Name}] stall operation {operation} refused");
            return;
        }
        Answer(session, 0xB0BA, 1, operation);
        Print($"[{session.Name}] stall {stall!.Name}: {accepted}");
    }

    private void CloseStall(Session session)
    {
        if (session.Stall is null)
        {
            Refuse(session, 0xB0B2, 1);
            Print($"[{session.Name}] stall close refused");
            return;
        }
        Print($"[{session.Name}] stall {session.Stall.Name} closed");
        session.Stall = null;
        Answer(session, 0xB0B2, 1);
    }

    private void WriteItem(Packet packet, WorldItem item)
    {
        var refItem = _data.GetRefItem(item.Item)!;
        packet.WriteByte(item.Slot);
        packet.WriteUInt(item.Item);
        packet.WriteByte(refItem.TypeID1);
        packet.WriteByte(refItem.TypeID2);
        packet.WriteByte(refItem.TypeID3);
        packet.WriteByte(refItem.TypeID4);
        if (refItem.TypeID2 == 1)
        {
            packet.WriteByte(item.Plus);
            packet.WriteULong(item.Variance);
            packet.WriteUInt(item.Durability);
            packet.WriteByte((byte)item.Options.Count);
            foreach (var option in item.Options)
            {
                packet.WriteUInt(option.Id);
                packet.WriteUInt(option.Value);
            }
            packet.WriteByte(0);
        }
        else if (refItem.TypeID2 == 3)
        {
            packet.WriteUShort(item.Amount);
        }
    }

    private void WriteEntity(Packet packet, uint refObjId, uint uniqueId, ushort region, float x, float y, float z)
    {
        var record = _data.GetRefObj(refObjId)!;
        packet.WriteUInt(refObjId);
        packet.WriteByte(record.TypeID1);
        packet.WriteByte(record.TypeID2);
        packet.WriteByte(record.TypeID3);
        packet.WriteByte(record.TypeID4);
        packet.WriteUInt(uniqueId);
        packet.WriteUShort(region);
        packet.WriteFloat(x);
        packet.WriteFloat(y);
        packet.WriteFloat(z);
    }
}
