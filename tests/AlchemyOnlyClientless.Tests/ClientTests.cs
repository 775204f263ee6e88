/*
 * Checks the network client against a scripted server that the test drives packet by packet,
 * asserting on the client's events, entity list and inventory. Each test first sends character
 * data and waits for the update event before sending anything else. Drop tests also read what the
 * client sends back. The last test calls the variance slot lookup directly, with no connection.
 */
using System.Collections.Concurrent;
using Legacy_Clientless.Bot;
using Legacy_Clientless.Models;

namespace AlchemyOnlyClientless.Tests;

public class ClientTests
{
    /// <summary>
    /// Waits at most ten seconds and throws TimeoutException instead of returning a default, so a
    /// missing event fails the test rather than letting it assert against an empty value.
    /// </summary>
    private static T Next<T>(BlockingCollection<T> events) =>
        events.TryTake(out var item, TimeSpan.FromSeconds(10)) ? item : throw new TimeoutException();

    [Fact]
    public void MovementUpdatesTheCharacterOrTheEntityItNames()
    {
        using var server = new ScriptedServer();
        var updates = new BlockingCollection<CharInfo>();
        var moves = new BlockingCollection<uint>();
        server.Client.OnCharacterInfoUpdated += updates.Add;
        server.Client.OnEntityMoved += (uniqueId, _) => moves.Add(uniqueId);
        // The leading byte 0 comes with no item fields, while the alchemy test passes 3 followed
        // by three item records.
        server.SendCharacter((byte)0);
        // Waits until the client has taken the character, so the entity packet that follows cannot
        // arrive before it.
        Next(updates);
        server.Send(0x3015, 2000u, (byte)1, (byte)2, (byte)1, (byte)1, 77u, (ushort)27272, 10f, 10f, 0f);

        server.Send(0xB021, 77u, (byte)1, (ushort)27273, (ushort)100, (ushort)200, (ushort)5);
        // The move event carries the entity's unique id 77.
        Assert.Equal(77u, Next(moves));
        var monster = Assert.Single(server.Client.GetEntities());
        Assert.Equal((EntityType.Monster, (ushort)27273, 100f, 394f), (monster.Type, monster.Position.RegionId, monster.Position.X, monster.Position.WorldX));

        // Unique id 5 is the character's id from SendCharacter, so this move goes to the
        // character. X is sent as the ushort bit pattern of -20 (65516) and must read back as -20,
        // so the client treats it as signed 16-bit.
        server.Send(0xB021, 5u, (byte)1, (ushort)27273, unchecked((ushort)-20), (ushort)30, (ushort)5);
        var character = Next(updates);
        Assert.Equal(((ushort)27273, -20f, 30f), (character.RegionId, character.PosX, character.PosY));
        // The monster keeps Y 200 from the earlier move, showing that the character's move did not
        // touch it.
        Assert.Equal(200f, server.Client.GetEntities()[0].Position.Y);
    }

    [Fact]
    public void AlchemyResultRemovesADestroyedItemAndUpdatesConsumedStacks()
    {
        using var server = new ScriptedServer();
        var results = new BlockingCollection<(bool, bool, byte)>();
        server.Client.OnAlchemyResult += (success, destroyed, slot) => results.Add((success, destroyed, slot));
        server.SendCharacter((byte)3,
            (byte)13, 100u, (byte)3, (byte)1, (byte)6, (byte)2, (byte)4, 0UL, 30u, (byte)0, (byte)0,
            (byte)15, 102u, (byte)3, (byte)3, (byte)10, (byte)1, (ushort)5,
            (byte)17, 106u, (byte)3, (byte)3, (byte)10, (byte)2, (ushort)1);

        // Slot 13 is reported destroyed. Slot 15 goes from 5 to 4 and slot 17 from 1 to 0.
        server.Send(0xB150, (byte)2, (byte)1, (byte)13, (byte)2, (byte)15, (ushort)4, (byte)17, (ushort)0);
        Assert.Equal((false, true, (byte)13), Next(results));
        var inventory = server.Client.CharInfo.MainInventory;
        // The emptied stack in slot 17 is gone along with the destroyed item in slot 13, so only
        // slot 15 is left.
        Assert.Equal([(byte)15], inventory.GetAllItems().Select(item => item.Slot));
        Assert.Equal(4, inventory.GetItem(15)!.Amount);
    }

    [Fact]
    public void DropTestSpawnsInBatchesAndCountsOnlyDrops()
    {
        using var server = new ScriptedServer();
        server.Send(0x34A6);
        SpinWait.SpinUntil(() => server.Client.State == ClientState.InGame, 10000);
        // 120 spawns at 50 per batch give batches of 50, 50 and 20.
        var bot = new DropTestBot { MobRefObjId = 2000, TotalSpawnCount = 120, BatchSize = 50, DelayMs = 100 };
        bot.Start(server.Client);

        var counts = new List<ushort>();
        while (counts.Count < 3)
        {
            var packet = Next(server.Received);
            // Other packets from the client are skipped, so only spawn requests are counted.
            if (packet.Opcode != 0x7010) continue;
            Assert.Equal((6, 2000u), (packet.ReadUShort(), packet.ReadUInt()));
            counts.Add(packet.ReadUShort());
            // Each batch answers with one monster (id 2000) and one item (id 113). Only the item
            // may count as a drop, so three batches give quantity 3.
            server.Send(0x3015, 2000u, (byte)1, (byte)2, (byte)1, (byte)1, (uint)(100 + counts.Count), (ushort)1, 0f, 0f, 0f);
            server.Send(0x3015, 113u, (byte)3, (byte)3, (byte)1, (byte)1, (uint)(200 + counts.Count), (ushort)1, 0f, 0f, 0f);
        }
        Assert.Equal([50, 50, 20], counts);
        // The bot is still running after the last batch is answered and must stop by itself within
        // ten seconds.
        Assert.True(bot.IsRunning);
        Assert.True(SpinWait.SpinUntil(() => !bot.IsRunning, 10000));
        var drop = Assert.Single(bot.GetDrops());
        // The code name falls back to ID_ and the id because the scripted server passes no game
        // data.
        Assert.Equal((113u, "ID_113", 3), (drop.RefObjId, drop.CodeName, drop.Quantity));
        Assert.Equal(3, bot.TotalDrops);
        Assert.False(server.Client.DropTestActive);
    }

    [Theory]
    [InlineData(6, "NATTR_CRITICAL", 6)]
    [InlineData(6, "NATTR_BR", 0xFF)]
    [InlineData(4, "NATTR_BR", 3)]
    [InlineData(1, "NATTR_ER", 5)]
    [InlineData(5, "NATTR_MAR", 1)]
    public void VarianceSlotDependsOnTheItemClass(byte typeId3, string group, byte slot)
    {
        var item = new Legacy_Clientless.GameData.RefObjItem { TypeID1 = 3, TypeID2 = 1, TypeID3 = typeId3 };
        // The same group maps to different slots by TypeID3. NATTR_BR gives 3 for class 4 and 0xFF
        // for class 6.
        Assert.Equal(slot, MagicStoneBot.ResolveVarianceSlot(item, group));
    }
}
