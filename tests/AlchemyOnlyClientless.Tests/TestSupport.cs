/*
 * The stand-in game server started in the test on free ports with a fresh copy of the world, and
 * the worker run as its own process, talked to through standard input and output as Program.cs
 * runs it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using GameServer;
using Legacy_Clientless.GameData;

namespace AlchemyOnlyClientless.Tests;

internal static class Paths
{
    public static readonly string Stubs = FindStubs(AppContext.BaseDirectory);

    private static string FindStubs(string folder) =>
        File.Exists(Path.Combine(folder, "stubs", "world.json")) ? Path.Combine(folder, "stubs") : FindStubs(Path.GetDirectoryName(folder)!);

    public static string PackSample(uint version)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Media.pk2");
        Pk2Packer.Pack(Path.Combine(Stubs, "media"), version, path);
        return path;
    }
}

internal sealed class StandIn : IDisposable
{
    public World World { get; } = World.Load(Path.Combine(Paths.Stubs, "world.json"));
    public string MediaPk2 { get; }
    public List<string> Lines { get; } = new();
    public StandInServer Server { get; }

    public StandIn()
    {
        World.GatewayPort = World.AgentPort = 0;
        MediaPk2 = Paths.PackSample(World.Version);
        var data = new GameReferenceManager();
        data.Load(MediaPk2, (_, _) => { });
        Server = new StandInServer(World, data) { Print = line => { lock (Lines) Lines.Add(line); } };
        Server.Start();
    }

    /// <summary>
    /// The start payload for the world's first character; change alters single fields.
    /// </summary>
    public Dictionary<string, object?> StartPayload(Action<Dictionary<string, object?>>? change = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["gatewayHost"] = World.Host, ["gatewayPort"] = Server.GatewayPort, ["locale"] = World.Locale,
            ["clientVersionSource"] = "manual", ["manualClientVersion"] = (int)World.Version, ["serverName"] = "Stand-in",
            ["username"] = "alchemist", ["password"] = "secret", ["secondaryPassword"] = "123456", ["characterName"] = "Smith"
        };
        change?.Invoke(payload);
        return payload;
    }

    /// <summary>
    /// A worker started with StartPayload(change) that has reached the game.
    /// </summary>
    public Worker StartInGame(Action<Dictionary<string, object?>>? change = null)
    {
        var worker = new Worker();
        worker.Send("start", StartPayload(change));
        worker.WaitFor("status", s => s.GetProperty("loginStatus").GetString() == "in-game");
        return worker;
    }

    public bool Printed(string text)
    {
        lock (Lines) return Lines.Any(line => line.Contains(text));
    }

    public void Dispose() => Server.Stop();
}

internal sealed class Worker : IDisposable
{
    private readonly Process _process;
    private readonly BlockingCollection<(string Type, JsonElement Payload)> _events = new();

    public List<(string Type, JsonElement Payload)> Seen { get; } = new();

    public Worker()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "AlchemyOnlyClientless.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll]) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        _ = Task.Run(() =>
        {
            while (_process.StandardOutput.ReadLine() is { } line)
            {
                var root = JsonDocument.Parse(line).RootElement;
                _events.Add((root.GetProperty("type").GetString()!, root.GetProperty("payload").Clone()));
            }
            _events.CompleteAdding();
        });
    }

    public void Send(string type, object? payload = null) =>
        _process.StandardInput.WriteLine(JsonSerializer.Serialize(new { type, payload = payload ?? new { } }));

    /// <summary>
    /// Reads events until one of the type matches, and returns its payload.
    /// </summary>
    public JsonElement WaitFor(string type, Func<JsonElement, bool>? match = null, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (_events.TryTake(out var item, TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks))))
        {
            Seen.Add(item);
            if (item.Type == type && (match is null || match(item.Payload))) return item.Payload;
        }
        throw new TimeoutException($"No matching {type} event. Last events:\n" + string.Join("\n", Seen.TakeLast(15).Select(e => e.Type + " " + e.Payload)));
    }

    /// <summary>
    /// Like WaitFor, but an event already read counts too.
    /// </summary>
    public JsonElement Find(string type, Func<JsonElement, bool> match, int seconds = 20) =>
        Seen.LastOrDefault(e => e.Type == type && match(e.Payload)) is { Type: not null } seen ? seen.Payload : WaitFor(type, match, seconds);

    public JsonElement WaitForLog(string text, int seconds = 20) =>
        WaitFor("log", payload => payload.GetProperty("message").GetString()!.Contains(text), seconds);

    public bool Logged(string text) =>
        Seen.Any(e => e.Type == "log" && e.Payload.GetProperty("message").GetString()!.Contains(text));

    /// <summary>
    /// Closes standard input and waits for the process to end by itself.
    /// </summary>
    public bool EndInput()
    {
        _process.StandardInput.Close();
        return _process.WaitForExit(10000);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}

/// <summary>
/// A scripted peer for the client alone: the test writes the server's packets field by field.
/// </summary>
internal sealed class ScriptedServer : IDisposable
{
    private readonly System.Net.Sockets.TcpListener _listener = new(System.Net.IPAddress.Loopback, 0);
    private readonly Legacy_Clientless.Network.SecurityApi.Security _security;

    public Legacy_Clientless.Network.SilkroadClient Client { get; }
    public BlockingCollection<Legacy_Clientless.Network.SecurityApi.Packet> Received { get; } = new();

    public ScriptedServer(GameReferenceManager? data = null)
    {
        _listener.Start();
        Client = new() { GatewayPort = ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port, GameData = data };
        Client.Start();
        _security = new(_listener.AcceptTcpClient().GetStream());
        _ = Task.Run(async () =>
        {
            while (await _security.ReceiveAsync(CancellationToken.None) is { } packet) Received.Add(packet);
        });
    }

    /// <summary>
    /// Writes each field by its type: byte, ushort, uint, ulong, float or an ascii string.
    /// </summary>
    public void Send(ushort opcode, params object[] fields)
    {
        var packet = new Legacy_Clientless.Network.SecurityApi.Packet(opcode);
        foreach (var field in fields)
        {
            switch (field)
            {
                case byte value: packet.WriteByte(value); break;
                case ushort value: packet.WriteUShort(value); break;
                case uint value: packet.WriteUInt(value); break;
                case ulong value: packet.WriteULong(value); break;
                case float value: packet.WriteFloat(value); break;
                case string value: packet.WriteAscii(value); break;
            }
        }
        _security.Send(packet);
    }

    /// <summary>
    /// Character data for unique id 5 in region 27272, with the given items' fields.
    /// </summary>
    public void SendCharacter(params object[] items) =>
        Send(0x3013, [1907u, (byte)1, 0UL, 100u, 100u, (byte)45, .. items, 5u, (ushort)27272, 0f, 0f, 0f, "Me"]);

    public void Dispose()
    {
        Client.Disconnect();
        _listener.Stop();
    }
}
