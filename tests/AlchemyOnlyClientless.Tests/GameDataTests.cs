/*
 * Loads reference data from a media archive packed on the fly and checks item, magic option and
 * name lookups together with progress reporting. It also packs a plain archive of 45 files to test
 * lookup by path across blocks, regardless of case.
 */
using System.Text;
using GameServer;
using Legacy_Clientless.GameData;
using Legacy_Clientless.GameData.PK2;

namespace AlchemyOnlyClientless.Tests;

public class GameDataTests
{
    [Fact]
    public void SampleArchiveLoadsItemsMagicOptionsAndNames()
    {
        var progress = new List<int>();
        var data = new GameReferenceManager();
        // The archive is packed for client version 188. Progress percentages are collected as they
        // are reported.
        data.Load(Paths.PackSample(188), (_, percent) => progress.Add(percent));

        // Load reports six times, in steps of 20 from 0 to 100.
        Assert.Equal([0, 20, 40, 60, 80, 100], progress);
        var luckStone = data.GetRefItem(107)!;
        Assert.Equal((3, 3, 11, 1), (luckStone.TypeID1, luckStone.TypeID2, luckStone.TypeID3, luckStone.TypeID4));
        Assert.Equal(1, luckStone.Degree);
        Assert.Equal("MATTR_LUCK", luckStone.Desc1);
        Assert.Equal(2u, data.GetMagicOption(2)!.GetMaxValue());
        // A magic option can be looked up either by id or by code name together with degree.
        Assert.Equal(4u, data.GetMagicOption("MATTR_STR", 2)!.GetMaxValue());
        Assert.Equal("Sword", data.GetRefItem(100)!.Name);
        Assert.Equal("Mangnyang", data.GetRefObj(2000)!.Name);
        // The index names ItemData_45000.txt (stored lower case) and the missing itemdata_50000.txt;
        // the table's comment line and its service-0 row 999 are left out.
        Assert.Equal(15, data.ItemData.Count);
        Assert.Null(data.GetRefItem(999));
    }

    [Fact]
    public void ArchiveFindsFilesAcrossChainedBlocksIgnoringCase()
    {
        // Files File0 to File44 under Data, each holding its own number as text.
        var files = Enumerable.Range(0, 45).ToDictionary(i => $@"Data\File{i}.txt", i => Encoding.ASCII.GetBytes($"content {i}"));
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Test.pk2");
        Pk2Packer.Pack(files, path);

        using var pk2 = new Pk2Stream(path, "169841");
        // The last file is found even though its path is written in different case.
        Assert.Equal("content 44", Encoding.ASCII.GetString(pk2.GetFile(@"DATA\file44.TXT")!.GetContent()));
        Assert.Null(pk2.GetFile(@"Data\File45.txt"));
        // A folder path returns null rather than a file.
        Assert.Null(pk2.GetFile("Data"));
    }
}
