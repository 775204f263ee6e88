namespace AlchemyOnlyClientless.Tests;

public class PlayTests
{
    [Fact]
    public void MoveChangesPositionAndDespawnsTheMonstersLeftBehind()
    {
        using var standIn = new StandIn();
        using var worker = standIn.StartInGame();
        worker.WaitFor("snapshot", s => s.GetProperty("nearby").GetArrayLength() == 3);

        // Moving to region 27273 at (100, 100) gives world coordinates (394, 2698). Only one of
        // the three monsters is left nearby, and it lies in that region.
        worker.Send("move", new { regionId = 27273, x = 100, y = 100, z = 40 });
        var snapshot = worker.WaitFor("snapshot", s => s.GetProperty("nearby").GetArrayLength() == 1);
        var character = snapshot.GetProperty("character");
        Assert.Equal((27273, 394f, 2698f), (character.GetProperty("regionId").GetInt32(), character.GetProperty("worldX").GetSingle(), character.GetProperty("worldY").GetSingle()));
        Assert.Equal(27273, snapshot.GetProperty("nearby")[0].GetProperty("regionId").GetInt32());
    }

    [Fact]
    public void ChatReachesItsReceiversAndRefusalsAreReported()
    {
        using var standIn = new StandIn();
        // A second account with no PIN logs in as Vendor, so there is a receiver for the All chat.
        using var vendor = standIn.StartInGame(p => { p["username"] = "trader"; p["password"] = "secret2"; p["secondaryPassword"] = null; p["characterName"] = "Vendor"; });
        using var smith = standIn.StartInGame();

        // A private message to oneself comes back with Smith as the sender.
        smith.Send("chat", new { type = "Private", message = "note to self", receiver = "Smith" });
        var own = smith.WaitFor("chat");
        Assert.Equal(("Private", "Smith", "note to self"), (own.GetProperty("type").GetString(), own.GetProperty("sender").GetString(), own.GetProperty("message").GetString()));
        smith.Send("chat", new { type = "All", message = "hello" });
        Assert.Equal("hello", vendor.WaitFor("chat").GetProperty("message").GetString());
        // A receiver that does not exist is refused with code 3, which is reported only as a log
        // line.
        smith.Send("chat", new { type = "Private", message = "anyone?", receiver = "Nobody" });
        smith.WaitForLog("Chat Private refused (code 3).");
        // Shout is not an accepted chat type, so the worker answers with an error.
        smith.Send("chat", new { type = "Shout", message = "x" });
        Assert.Equal("Chat-Typ ist ungueltig.", smith.WaitFor("error").GetProperty("message").GetString());
    }

    [Fact]
    public void StallCommandsAreAnsweredAndInvalidOnesSendNothing()
    {
        using var standIn = new StandIn();
        using var worker = standIn.StartInGame();
        // Seven commands should give five accepted updates, one refusal and the close. The second
        // removeItem targets slot 0 after its item was already removed.
        object[] commands =
        [
            new { action = "create", name = "Potions", welcomeMessage = "Welcome!" },
            new { action = "registerItem", stallSlot = 0, inventorySlot = 24, quantity = 10, price = 500 },
            new { action = "changePrice", stallSlot = 0, price = 450 },
            new { action = "setState", open = true },
            new { action = "removeItem", stallSlot = 0 },
            new { action = "removeItem", stallSlot = 0 },
            new { action = "close" }
        ];
        foreach (var command in commands) worker.Send("stall", command);
        // The close is sent last, so waiting for it means all earlier answers have been read into
        // Seen.
        worker.WaitForLog("[Stallbot] Stall close accepted.");
        Assert.Equal(5, worker.Seen.Count(e => e.Type == "log" && e.Payload.GetProperty("message").GetString() == "[Stallbot] Stall update accepted."));
        Assert.True(worker.Logged("[Stallbot] Stall update refused (code 1)."));
        Assert.True(standIn.Printed("stall Potions: inventory slot 24 x10 in stall slot 0 for 500"));
        Assert.True(standIn.Printed("stall Potions: stall slot 0 now costs 450"));

        // The printed line count before the invalid commands.
        var printed = standIn.Lines.Count;
        // Stall slot 10, a blank name and a fractional price must each be rejected in the worker.
        worker.Send("stall", new { action = "registerItem", stallSlot = 10, inventorySlot = 24, quantity = 1, price = 5 });
        Assert.Equal("Stallslot ist ungueltig.", worker.WaitFor("error").GetProperty("message").GetString());
        worker.Send("stall", new { action = "create", name = " " });
        Assert.Equal("Stallname fehlt.", worker.WaitFor("error").GetProperty("message").GetString());
        worker.Send("stall", new { action = "registerItem", stallSlot = 1, inventorySlot = 24, quantity = 1, price = 12.5 });
        Assert.Equal("Preis ist ungueltig.", worker.WaitFor("error").GetProperty("message").GetString());
        // The move acts as a marker. Once the server has printed it, the count must have grown by
        // exactly that one line, proving the three invalid commands reached nothing on the server.
        worker.Send("move", new { regionId = 27272, x = 1, y = 1, z = 1 });
        // The wait result is not checked here. The count assertion below fails anyway if the line
        // never arrives.
        SpinWait.SpinUntil(() => standIn.Printed("moved to region 27272 (1, 1, 1)"), 10000);
        Assert.Equal(printed + 1, standIn.Lines.Count);
    }
}
