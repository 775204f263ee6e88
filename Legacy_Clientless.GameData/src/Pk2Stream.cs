/*
 * Reads files out of a PK2 archive. A 256-byte header is followed by blocks of 20 entries of 128
 * bytes each, every block Blowfish-encrypted; the root block lies at offset 256. An entry is empty
 * (0), a folder (1, its position is its first block) or a file (2, its position is its plain
 * data), and NextBlock chains the blocks of one folder. Paths are '\' separated and matched
 * without regard to case.
 */
using System.Runtime.InteropServices;

namespace Legacy_Clientless.GameData.PK2
{
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Pk2Entry
    {
        public byte Type;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 81)] public string Name;
        public long AccessTime;
        public long CreateTime;
        public long ModifyTime;
        public long Position;
        public uint Size;
        public long NextBlock;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] Padding;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Pk2Block
    {
        public const int EntryCount = 20;
        public const int Size = EntryCount * 128;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EntryCount)] public Pk2Entry[] Entries;
    }

    public sealed class Pk2Stream : IDisposable
    {
        /// <summary>
        /// The game's base key, mixed with the archive's ASCII key by BlowfishHelpers.
        /// </summary>
        public static readonly byte[] BaseKey = { 0x03, 0xF8, 0xE4, 0x44, 0x88, 0x99, 0x3F, 0x64, 0xFE, 0x35 };
        public const long RootBlock = 256;

        private readonly FileStream _stream;
        private readonly Blowfish _blowfish = new();

        public Pk2Stream(string path, string asciiKey)
        {
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            _blowfish.Initialize(asciiKey, BaseKey);
        }

        /// <summary>
        /// Walks the folders named by the path from the root; null when any part is missing or
        /// the last part is not a file.
        /// </summary>
        public Pk2File? GetFile(string path)
        {
            var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var block = RootBlock;
            for (var i = 0; i < parts.Length; i++)
            {
                var entry = FindEntry(block, parts[i]);
                if (entry is null) return null;
                if (i == parts.Length - 1) return entry.Value.Type == 2 ? new Pk2File(this, entry.Value.Position, entry.Value.Size) : null;
                if (entry.Value.Type != 1) return null;
                block = entry.Value.Position;
            }
            return null;
        }

        private Pk2Entry? FindEntry(long block, string name)
        {
            while (block != 0)
            {
                var entries = ReadBlock(block).Entries;
                foreach (var entry in entries)
                {
                    if (entry.Type != 0 && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase)) return entry;
                }
                block = entries[Pk2Block.EntryCount - 1].NextBlock;
            }
            return null;
        }

        private Pk2Block ReadBlock(long position)
        {
            var buffer = ReadAt(position, Pk2Block.Size);
            return ByteArrayHelpers.FromByteArray<Pk2Block>(_blowfish.Decode(buffer));
        }

        internal byte[] ReadAt(long position, int count)
        {
            var buffer = new byte[count];
            _stream.Position = position;
            _stream.ReadExactly(buffer);
            return buffer;
        }

        public void Dispose() => _stream.Dispose();
    }

    public sealed class Pk2File
    {
        private readonly Pk2Stream _archive;
        private readonly long _position;

        internal Pk2File(Pk2Stream archive, long position, uint size)
        {
            _archive = archive;
            _position = position;
            Size = size;
        }

        public uint Size { get; }

        public byte[] GetContent() => _archive.ReadAt(_position, (int)Size);
    }
}
