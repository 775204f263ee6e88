namespace AlchemyOnlyClientless.Tests;

public class DropTestTests
{
    [Fact]
    public void DropTestRecordsTheDropsOfEveryBatch()
    {
        using var standIn = new StandIn();
        using var worker = standIn.StartInGame(p => p["mediaPk2Path"] = standIn.MediaPk2);
        // The media archive passed at start lets drops be reported by code name.
        worker.Send("dropTestStart", new { mobRefObjId = 2000, mobName = "Mangnyang", totalSpawnCount = 120, batchSize = 50, delayMs = 200 });

        // A running status with drops is awaited first, so a report from mid-run is seen as well
        // as the final one.
        worker.WaitFor("dropTest", s => s.GetProperty("isRunning").GetBoolean() && s.GetProperty("totalDrops").GetInt32() > 0);
        var result = worker.WaitFor("dropTest", s => s.GetProperty("statusMessage").GetString()!.StartsWith("Complete"));
        Assert.Equal(120, result.GetProperty("spawnedSoFar").GetInt32());
        var drops = result.GetProperty("drops").EnumerateArray().ToList();
        // Drops are sorted by name before comparing, so their order in the report does not matter.
        Assert.Equal(["ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_WEAPON_A", "ITEM_ETC_HP_POTION_01", "ITEM_ETC_MP_POTION_01"], drops.Select(d => d.GetProperty("codeName").GetString()).Order());
        Assert.Equal(result.GetProperty("totalDrops").GetInt32(), drops.Sum(d => d.GetProperty("quantity").GetInt32()));
        // 120 spawns at batch size 50 need three spawn commands on the server, the last one for
        // 20.
        Assert.Equal(3, standIn.Lines.Count(line => line.Contains("GM spawned")));
        Assert.True(standIn.Printed("GM spawned 20 x 2000"));
    }

    [Fact]
    public void DropTestWithoutArchiveNamesDropsByIdStopsAndNeedsAMob()
    {
        using var standIn = new StandIn();
        using var worker = standIn.StartInGame();
        worker.Send("dropTestStart", new { mobRefObjId = 0 });
        Assert.Equal("Droprate-Test Mob fehlt.", worker.WaitFor("error").GetProperty("message").GetString());

        // 1000 spawns with a one-second delay keep the run going long enough for the stop to land
        // before it completes.
        worker.Send("dropTestStart", new { mobRefObjId = 2000, totalSpawnCount = 1000, batchSize = 50, delayMs = 1000 });
        var running = worker.WaitFor("dropTest", s => s.GetProperty("drops").GetArrayLength() > 0);
        Assert.All(running.GetProperty("drops").EnumerateArray(), d => Assert.StartsWith("ID_", d.GetProperty("codeName").GetString()));
        worker.Send("dropTestStop");
        var stopped = worker.WaitFor("dropTest", s => !s.GetProperty("isRunning").GetBoolean());
        Assert.True(stopped.GetProperty("spawnedSoFar").GetInt32() < 1000);
    }
}
