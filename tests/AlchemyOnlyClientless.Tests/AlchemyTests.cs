using System.Text.Json;
using GameServer;

namespace AlchemyOnlyClientless.Tests;

public class AlchemyTests
{
    /// <summary>
    /// Returns the integer value of the entry named code in the item's stats list (such as "blues"
    /// or "whiteStats"); First throws when no entry has that code, so a missing stat fails the test
    /// rather than counting as zero.
    /// </summary>
    private static int Stat(JsonElement item, string list, string code) =>
        item.GetProperty("stats").GetProperty(list).EnumerateArray().First(s => s.GetProperty("code").GetString() == code).GetProperty("value").GetInt32();

    /// <summary>
    /// Counts the attempt log lines that name the item, which lets a test check how many reinforce
    /// attempts were made on each target.
    /// </summary>
    private static int Attempts(Worker worker, string itemName) =>
        worker.Seen.Count(e => e.Type == "log" && e.Payload.GetProperty("message").GetString()!.StartsWith($"[Alchemy] Attempt #") && e.Payload.GetProperty("message").GetString()!.Contains(itemName));

    [Fact]
    public void PlusGoalFusesStonesAndReachesItsTarget()
    {
        using var standIn = new StandIn();
        using var worker = standIn.StartInGame(p => p["mediaPk2Path"] = standIn.MediaPk2);
        // Turning on every stone and the lucky powder makes the run fuse each stone into slot 13
        // and pass the powder, which the log checks below confirm.
        worker.Send("alchemyStart", new { goals = new[] { new { targetSlot = 13, mode = "plus", targetPlus = 3, useLuckyPowder = true, useLuckStone = true, useSteadyStone = true, useImmortalStone = true, delayMs = 50 } } });

        worker.WaitForLog("[AlchemyQueue] Queue finished.", 60);
        Assert.True(worker.Logged("[Alchemy] Fusing Steady Stone: stone slot 19 -> item slot 13"));
        Assert.True(worker.Logged("[Alchemy] Fusing Luck Stone: stone slot 18 -> item slot 13"));
        Assert.True(worker.Logged("[Alchemy] Fusing Immortal Stone: stone slot 20 -> item slot 13"));
        Assert.True(worker.Logged("Lucky Powder slot 17"));
        Assert.True(worker.Logged("[Alchemy] Target reached: +3."));
        // Find waits for a snapshot in which the first inventory item reports plus 3, so the plus
        // must also appear in the inventory state, not only in the log.
        worker.Find("snapshot", s => s.GetProperty("inventory")[0].GetProperty("stats").GetProperty("optLevel").GetInt32() == 3);
    }

    [Fact]
    public void QueueStopsEachPlusGoalAtItsOwnLimitSkipsEmptySlotsAndStopsWithoutElixir()
    {
        using var standIn = new StandIn();
        using var worker = standIn.StartInGame(p => p["mediaPk2Path"] = standIn.MediaPk2);
        worker.Send("alchemyStart", new
        {
            goals = new object[]
            {
                new { targetSlot = 13, mode = "plus", targetPlus = 20, delayMs = 1200, maxAttempts = 2 },
                new { targetSlot = 14, mode = "plus", targetPlus = 20, delayMs = 1200, maxAttempts = 1 },
                new { targetSlot = 60, mode = "plus", targetPlus = 2 },
                new { targetSlot = 14, mode = "plus", targetPlus = 20, delayMs = 50 }
            }
        });

        worker.WaitForLog("[AlchemyQueue] Queue finished.", 60);
        Assert.Equal(2, Attempts(worker, "Sword"));
        Assert.True(worker.Logged("[AlchemyQueue] Goal 3 skipped: slot 60 is empty."));
        Assert.True(worker.Logged("[Alchemy] Missing required shield elixir. Stopping."));
        // The world holds three shield elixirs: one for goal 2, two for goal 4.
        Assert.Equal(3, Attempts(worker, "Shield"));
        // Only goals 1 and 2 set maxAttempts, so exactly two limit messages are expected; goal 4
        // ends on the missing elixir instead.
        Assert.Equal(2, worker.Seen.Count(e => e.Type == "log" && e.Payload.GetProperty("message").GetString()!.StartsWith("[Alchemy] Max attempts reached")));
    }

    [Fact]
    public void RejectedStoneFuseLetsThePlusRunGoOn()
    {
        using var standIn = new StandIn();
        standIn.World.Rates.MagicStone = 0;
        using var worker = standIn.StartInGame(p => p["mediaPk2Path"] = standIn.MediaPk2);
        worker.Send("alchemyStart", new { goals = new[] { new { targetSlot = 13, mode = "plus", targetPlus = 1, useLuckStone = true, delayMs = 50 } } });

        worker.WaitForLog("[AlchemyQueue] Queue finished.", 60);
        Assert.True(worker.Logged("[Alchemy] Luck Stone fuse was rejected by the server"));
        Assert.True(worker.Logged("[Alchemy] Target reached: +1."));
    }

    [Fact]
    public void AstralStoneIsRaisedWhileBelowTheImmortalValue()
    {
        using var standIn = new StandIn();
        // The sword holds immortal 2 and astral 1 of the two allowed.
        standIn.World.Accounts[0].Characters[0].Inventory[0].Options.AddRange([new WorldOption { Id = 4, Value = 2 }, new WorldOption { Id = 5, Value = 1 }]);
        using var worker = standIn.StartInGame(p => p["mediaPk2Path"] = standIn.MediaPk2);
        worker.Send("alchemyStart", new { goals = new[] { new { targetSlot = 13, mode = "plus", targetPlus = 1, useAstralStone = true, delayMs = 50 } } });

        worker.WaitForLog("[AlchemyQueue] Queue finished.", 60);
        Assert.True(worker.Logged("[Alchemy] Fusing Astral Stone: stone slot 21 -> item slot 13"));
    }

    [Fact]
    public void StatGoalsReachTheirTargetAndAGroupWithoutSlotIsRefused()
    {
        using var standIn = new StandIn();
        using var worker = standIn.StartInGame(p => p["mediaPk2Path"] = standIn.MediaPk2);
        worker.Send("alchemyStart", new
        {
            goals = new object[]
            {
                new { targetSlot = 13, mode = "blue", statGroup = "MATTR_STR", targetPercent = 100, delayMs = 50 },
                new { targetSlot = 13, mode = "white", statGroup = "NATTR_PA", targetPercent = 50, delayMs = 50 },
                new { targetSlot = 13, mode = "white", statGroup = "NATTR_BR", targetPercent = 50, delayMs = 50 }
            }
        });

        worker.WaitForLog("[AlchemyQueue] Queue finished.", 60);
        Assert.True(worker.Logged("[Stats] Cannot start: NATTR_BR is not applicable."));
        // Waits for a snapshot in which the white NATTR_PA value is at least 16, then reads the
        // blue stat from that same snapshot, so both goals are checked against one state of the
        // sword.
        var sword = worker.Find("snapshot", s => Stat(s.GetProperty("inventory")[0], "whiteStats", "NATTR_PA") >= 16).GetProperty("inventory")[0];
        Assert.Equal(3, Stat(sword, "blues", "MATTR_STR"));
    }

    [Fact]
    public void AlchemyStopEndsARunningQueue()
    {
        using var standIn = new StandIn();
        using var worker = standIn.StartInGame(p => p["mediaPk2Path"] = standIn.MediaPk2);
        worker.Send("alchemyStart", new { goals = new[] { new { targetSlot = 13, mode = "white", statGroup = "NATTR_PA", targetPercent = 100, delayMs = 1000 } } });
        // The 1000 ms delay between attempts leaves time to send the stop after attempt 1 and
        // before attempt 2.
        worker.WaitForLog("[Stats] Attempt #1");

        worker.Send("alchemyStop");
        worker.WaitForLog("[Stats] Alchemy Queue stopped.");
        worker.Find("alchemy", s => !s.GetProperty("stats").GetProperty("isRunning").GetBoolean());
        // The sleep is longer than the attempt delay, so a second attempt would already be logged
        // if the stop had not ended the queue. The worker is taken offline before the log checks.
        Thread.Sleep(1500);
        worker.Send("stop");
        worker.WaitFor("status", s => s.GetProperty("loginStatus").GetString() == "offline");
        Assert.False(worker.Logged("[Stats] Attempt #2"));
        Assert.False(worker.Logged("[AlchemyQueue] Queue finished."));
    }
}
