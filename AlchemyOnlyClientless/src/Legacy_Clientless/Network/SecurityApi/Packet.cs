/*
 * One message of the game protocol: an opcode and a little-endian payload. A packet built to be
 * sent is filled with the Write methods; a received one is read front to back with the Read
 * methods. Strings are ascii (ushort length, then the bytes) or unicode (ushort char count, then
 * UTF-16LE).
 */
using System.Text;

namespace Legacy_Clientless.Network.SecurityApi
{
    public sealed class Packet
    {
        private readonly MemoryStream _data;
        private readonly BinaryWriter _writer;
        private readonly BinaryReader _reader;

        public ushort Opcode { get; }

        public Packet(ushort opcode, byte[]? payload = null)
        {
            Opcode = opcode;
            _data = payload is null ? new MemoryStream() : new MemoryStream(payload);
            _writer = new BinaryWriter(_data);
            _reader = new BinaryReader(_data);
        }

        public byte[] GetBytes() => _data.ToArray();

        public void WriteByte(byte value) => _writer.Write(value);
        public void WriteUShort(ushort value) => _writer.Write(value);
        public void WriteUInt(uint value) => _writer.Write(value);
        public void WriteULong(ulong value) => _writer.Write(value);
        public void WriteFloat(float value) => _writer.Write(value);

        public void WriteAscii(string value)
        {
            WriteUShort((ushort)value.Length);
            _writer.Write(Encoding.ASCII.GetBytes(value));
        }

        public void WriteUnicode(string value)
        {
            WriteUShort((ushort)value.Length);
            _writer.Write(Encoding.Unicode.GetBytes(value));
        }

        public byte ReadByte() => _reader.ReadByte();
        public ushort ReadUShort() => _reader.ReadUInt16();
        public uint ReadUInt() => _reader.ReadUInt32();
        public ulong ReadULong() => _reader.ReadUInt64();
        public float ReadFloat() => _reader.ReadSingle();
        public string ReadAscii() => Encoding.ASCII.GetString(_reader.ReadBytes(ReadUShort()));
        public string ReadUnicode() => Encoding.Unicode.GetString(_reader.ReadBytes(ReadUShort() * 2));
    }
}
