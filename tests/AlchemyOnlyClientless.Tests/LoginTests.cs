using System.Text.Json;

namespace AlchemyOnlyClientless.Tests;

public class LoginTests
{
    /// <summary>
    /// Matches status events only once the login has reached the game.
    /// </summary>
    private static bool InGame(JsonElement status) => status.GetProperty("loginStatus").GetString() == "in-game";

    /// <summary>
    /// Reads the next error event, skipping anything else that arrives first.
    /// </summary>
    private static string ErrorMessage(Worker worker) => worker.WaitFor("error").GetProperty("message").GetString()!;

    [Fact]
    public void StartWithoutArchiveReachesTheGameWithNearbyMonsters()
    {
        using var standIn = new StandIn();
        using var worker = new Worker();
        worker.Send("start", standIn.StartPayload());

        worker.WaitFor("serverList");
        worker.WaitFor("characterList");
        worker.WaitFor("status", InGame);
        // Early snapshots may list fewer monsters, so the wait holds out for all three.
        var snapshot = worker.WaitFor("snapshot", s => s.GetProperty("nearby").GetArrayLength() == 3);
        var character = snapshot.GetProperty("character");
        Assert.Equal("Smith", character.GetProperty("name").GetString());
        Assert.Equal(288f, character.GetProperty("worldX").GetSingle());
        Assert.All(snapshot.GetProperty("nearby").EnumerateArray(), e => Assert.Equal("Monster", e.GetProperty("type").GetString()));

        // Sent while still in game, so the runtime refuses it.
        worker.Send("start", standIn.StartPayload());
        Assert.Equal("Runtime is already started.", ErrorMessage(worker));
    }

    [Fact]
    public void StartWithArchiveReadsVersionAndNamesItems()
    {
        using var standIn = new StandIn();
        using var worker = new Worker();
        // With the version source set to pk2, the version comes from the archive. That archive is
        // packed with the world's version.
        worker.Send("start", standIn.StartPayload(p => { p["clientVersionSource"] = "pk2"; p["manualClientVersion"] = null; p["mediaPk2Path"] = standIn.MediaPk2; }));

        worker.WaitForLog("PK2 100%");
        worker.WaitForLog("Media.pk2 loaded: Items=15, MagicOpts=6, MagicAssign=2");
        // The version read from the archive is 188.
        Assert.Equal(188, worker.WaitFor("status", InGame).GetProperty("clientVersion").GetInt32());
        var sword = worker.WaitFor("snapshot").GetProperty("inventory")[0];
        Assert.Equal("Sword", sword.GetProperty("name").GetString());
        Assert.Equal("/images/sro/item/china/weapon/sword_01_a.png", sword.GetProperty("iconUrl").GetString());
        var stats = sword.GetProperty("stats");
        Assert.Equal(1, stats.GetProperty("degree").GetInt32());
        Assert.Contains(stats.GetProperty("whiteStats").EnumerateArray(), s => s.GetProperty("code").GetString() == "NATTR_PA" && s.GetProperty("value").GetInt32() == 10);
        Assert.Contains(stats.GetProperty("blues").EnumerateArray(), s => s.GetProperty("code").GetString() == "MATTR_STR" && s.GetProperty("value").GetInt32() == 1);
    }

    [Fact]
    public void AutoVersionTakesTheServersVersionWhileAWrongManualOneFails()
    {
        using var standIn = new StandIn();
        using var worker = new Worker();
        // A manual version the server does not accept produces an error that names both versions.
        worker.Send("start", standIn.StartPayload(p => p["manualClientVersion"] = 999));
        Assert.Equal("Server requires client version 188, this client sent 999.", ErrorMessage(worker));
        worker.Send("stop");

        // With the source set to auto, the client starts at version 1. After the patch list
        // arrives, it goes on with the server's version, 188.
        worker.Send("start", standIn.StartPayload(p => { p["clientVersionSource"] = "auto"; p["manualClientVersion"] = 0; }));
        worker.WaitForLog("Initial client version: 1");
        worker.WaitFor("status", s => s.GetProperty("state").GetString() == "PatchListReceived");
        Assert.Equal(188, worker.WaitFor("status", InGame).GetProperty("clientVersion").GetInt32());
    }

    [Fact]
    public void StopThenStartAgainAndEndOfInputEndsTheProcess()
    {
        using var standIn = new StandIn();
        using var worker = new Worker();
        worker.Send("start", standIn.StartPayload());
        worker.WaitFor("status", InGame);
        worker.Send("stop");
        // Stop leads back to an offline status, after which a second start works.
        worker.WaitFor("status", s => s.GetProperty("loginStatus").GetString() == "offline");

        worker.Send("start", standIn.StartPayload());
        worker.WaitFor("status", InGame);
        // Closing standard input must end the process within ten seconds.
        Assert.True(worker.EndInput());
    }

    [Fact]
    public void RefusedStartsAnswerWithErrors()
    {
        using var standIn = new StandIn();
        using var worker = new Worker();
        worker.Send("start", standIn.StartPayload(p => p["secondaryPassword"] = "12345"));
        // Five digits fail the local format check. No stop follows, and the next start is not
        // refused as already started.
        Assert.Equal("PIN muss 6 bis 8 Ziffern enthalten.", ErrorMessage(worker));

        worker.Send("start", standIn.StartPayload(p => p["secondaryPassword"] = "654321"));
        // Six digits pass the format check, but the server refuses this PIN.
        Assert.Equal("PIN was refused by the server.", ErrorMessage(worker));
        worker.Send("stop");

        // An empty PIN passes the start, but the server then asks for one.
        worker.Send("start", standIn.StartPayload(p => p["secondaryPassword"] = ""));
        Assert.Equal("The server asks for a PIN, but none is set.", ErrorMessage(worker));
        worker.Send("stop");

        worker.Send("start", standIn.StartPayload(p => p["password"] = "wrong"));
        // The message carries the server's attempt limit and the failure count.
        Assert.Equal("Wrong password (max 3 attempts, 1 failed).", ErrorMessage(worker));
        worker.Send("stop");

        // Removing the manual version while the source stays manual is refused.
        worker.Send("start", standIn.StartPayload(p => p["manualClientVersion"] = null));
        Assert.Equal("Manuelle Clientversion fehlt.", ErrorMessage(worker));
        worker.Send("stop");

        // The pk2 source needs a media path, and the default payload has none.
        worker.Send("start", standIn.StartPayload(p => p["clientVersionSource"] = "pk2"));
        Assert.Equal("Clientversion aus PK2 benoetigt einen Media.pk2 Pfad.", ErrorMessage(worker));
    }
}
