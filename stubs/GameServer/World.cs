/*
 * Stand-in: the world the stand-in game server serves, read from stubs/world.json and changed in
 * place as the game goes on (positions, inventories, login failures).
 */
using System.Text.Json;

namespace GameServer;

public sealed class World
{
    public byte Locale { get; set; }
    public uint Version { get; set; }
    public int Seed { get; set; }
    public string Host { get; set; } = "127.0.0.1";
    public int GatewayPort { get; set; }
    public int AgentPort { get; set; }
    public int MaxPasswordFailures { get; set; } = 3;
    public WorldRates Rates { get; set; } = new();
    public List<WorldServer> Servers { get; set; } = new();
    public List<WorldAccount> Accounts { get; set; } = new();
    public List<WorldMonster> Monsters { get; set; } = new();
    /// <summary>
    /// Per monster id: the items one monster of that kind may drop, each with its own chance.
    /// </summary>
    public Dictionary<uint, List<WorldDrop>> Drops { get; set; } = new();

    public static World Load(string path) =>
        JsonSerializer.Deserialize<World>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("Empty world file: " + path);
}

public sealed class WorldRates
{
    public double Reinforce { get; set; }
    public double MagicStone { get; set; }
    public double AttributeStone { get; set; }
}

public sealed class WorldServer
{
    public ushort Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ushort Capacity { get; set; }
}

public sealed class WorldAccount
{
    public string User { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Pin { get; set; }
    public List<WorldCharacter> Characters { get; set; } = new();
    public int Failures { get; set; }
}

public sealed class WorldCharacter
{
    public uint RefObjId { get; set; }
    public string Name { get; set; } = string.Empty;
    public byte Level { get; set; }
    public ulong Gold { get; set; }
    public uint Hp { get; set; }
    public uint Mp { get; set; }
    public uint MaxHp { get; set; }
    public uint MaxMp { get; set; }
    public ushort Region { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public bool Gm { get; set; }
    public byte InventorySize { get; set; } = 109;
    public List<WorldItem> Inventory { get; set; } = new();
    public uint UniqueId { get; set; }
}

public sealed class WorldItem
{
    public byte Slot { get; set; }
    public uint Item { get; set; }
    public byte Plus { get; set; }
    public ulong Variance { get; set; }
    public uint Durability { get; set; }
    public List<WorldOption> Options { get; set; } = new();
    public ushort Amount { get; set; }
}

public sealed class WorldOption
{
    public uint Id { get; set; }
    public uint Value { get; set; }
}

public sealed class WorldMonster
{
    public uint RefObjId { get; set; }
    public ushort Region { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public uint UniqueId { get; set; }
}

public sealed class WorldDrop
{
    public uint Item { get; set; }
    public double Chance { get; set; }
}
