/*
 * Stand-in tool, not the game's: packs a folder of plain files and the world's SV.T into a PK2
 * archive that Pk2Stream reads, with blocks encrypted under the archive key and file data plain.
 * The 256-byte header and the entries' times stay zero, as Pk2Stream does not read them.
 */
using System.Text;
using Legacy_Clientless.GameData.PK2;

namespace GameServer;

public static class Pk2Packer
{
    private sealed class Folder
    {
        public readonly SortedDictionary<string, Folder> Folders = new(StringComparer.OrdinalIgnoreCase);
        public readonly SortedDictionary<string, byte[]> Files = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Packs every file below mediaFolder under its relative path, plus SV.T at the root.
    /// </summary>
    public static void Pack(string mediaFolder, uint version, string outputPath)
    {
        var files = Directory.EnumerateFiles(mediaFolder, "*", SearchOption.AllDirectories)
            .ToDictionary(file => Path.GetRelativePath(mediaFolder, file).Replace('/', '\\'), File.ReadAllBytes);
        files["SV.T"] = CreateVersionFile(version);
        Pack(files, outputPath);
    }

    /// <summary>
    /// SV.T: a 32-bit length, then the version as four digits, encrypted with the version key.
    /// </summary>
    public static byte[] CreateVersionFile(uint version)
    {
        var blowfish = new Blowfish();
        blowfish.Initialize(Encoding.ASCII.GetBytes("SILKROADVERSION"), 0, 8);
        var encrypted = blowfish.Encode(Encoding.ASCII.GetBytes(version.ToString("D4")));
        return BitConverter.GetBytes(encrypted.Length).Concat(encrypted).ToArray();
    }

    public static void Pack(IDictionary<string, byte[]> files, string outputPath)
    {
        var root = new Folder();
        foreach (var (path, content) in files)
        {
            var parts = path.Split('\\');
            var folder = root;
            foreach (var part in parts[..^1])
            {
                folder = folder.Folders.TryGetValue(part, out var child) ? child : folder.Folders[part] = new Folder();
            }
            folder.Files[parts[^1]] = content;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        using var stream = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite);
        var blowfish = new Blowfish();
        blowfish.Initialize("169841", Pk2Stream.BaseKey);
        var end = Pk2Stream.RootBlock;
        WriteFolder(stream, blowfish, root, Pk2Stream.RootBlock, ref end);
    }

    /// <summary>
    /// Places the folder's blocks at the end of the archive, then its subfolders and file data
    /// behind them, and returns the position of its first block.
    /// </summary>
    private static long WriteFolder(FileStream stream, Blowfish blowfish, Folder folder, long parent, ref long end)
    {
        var blockCount = (folder.Folders.Count + folder.Files.Count + 2 + Pk2Block.EntryCount - 1) / Pk2Block.EntryCount;
        var self = end;
        end += blockCount * Pk2Block.Size;

        var entries = new List<Pk2Entry> { CreateEntry(1, ".", self, 0), CreateEntry(1, "..", parent, 0) };
        foreach (var (name, child) in folder.Folders)
        {
            entries.Add(CreateEntry(1, name, WriteFolder(stream, blowfish, child, self, ref end), 0));
        }
        foreach (var (name, content) in folder.Files)
        {
            stream.Position = end;
            stream.Write(content);
            entries.Add(CreateEntry(2, name, end, (uint)content.Length));
            end += content.Length;
        }

        for (var index = 0; index < blockCount; index++)
        {
            var next = index < blockCount - 1 ? self + (index + 1) * Pk2Block.Size : 0;
            var block = new Pk2Block
            {
                Entries = Enumerable.Range(index * Pk2Block.EntryCount, Pk2Block.EntryCount)
                    .Select(i => (i < entries.Count ? entries[i] : CreateEntry(0, string.Empty, 0, 0)) with { NextBlock = next })
                    .ToArray()
            };
            stream.Position = self + index * Pk2Block.Size;
            stream.Write(blowfish.Encode(ByteArrayHelpers.ToByteArray(block)));
        }
        return self;
    }

    private static Pk2Entry CreateEntry(byte type, string name, long position, uint size)
    {
        return new Pk2Entry
        {
            Type = type,
            Name = name,
            Position = position,
            Size = size,
            Padding = new byte[2]
        };
    }
}
