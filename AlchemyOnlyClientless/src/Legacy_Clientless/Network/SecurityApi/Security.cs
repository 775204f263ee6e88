/*
 * Frames packets on one connection: ushort payload length, ushort opcode, byte security count and
 * byte security CRC, then the payload. The 0x5000 handshake announces no security (flags 1), so
 * count and CRC stay 0 and the payload is plain. Client and server share this class.
 */
namespace Legacy_Clientless.Network.SecurityApi
{
    public sealed class Security
    {
        public const ushort HandshakeOpcode = 0x5000;
        public const ushort IdentityOpcode = 0x2001;
        /// <summary>
        /// The only handshake flags supported: no encryption, no security bytes.
        /// </summary>
        public const byte NoSecurity = 1;

        private readonly Stream _stream;
        private readonly object _sendLock = new();

        /// <summary>
        /// When set, receives a line for every packet sent or received.
        /// </summary>
        public Action<string>? Trace { get; set; }

        public Security(Stream stream) { _stream = stream; }

        /// <summary>
        /// Sent by both sides after the handshake: the module name and a zero byte.
        /// </summary>
        public void SendIdentity(string name)
        {
            var packet = new Packet(IdentityOpcode);
            packet.WriteAscii(name);
            packet.WriteByte(0);
            Send(packet);
        }

        public void Send(Packet packet)
        {
            var payload = packet.GetBytes();
            var frame = new byte[6 + payload.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0), (ushort)payload.Length);
            BitConverter.TryWriteBytes(frame.AsSpan(2), packet.Opcode);
            payload.CopyTo(frame, 6);
            lock (_sendLock)
            {
                _stream.Write(frame);
            }
            Trace?.Invoke($"[Send] 0x{packet.Opcode:X4} ({payload.Length} bytes)");
        }

        /// <summary>
        /// The next packet, or null when the other side has closed the connection.
        /// </summary>
        public async Task<Packet?> ReceiveAsync(CancellationToken ct)
        {
            var header = new byte[6];
            try
            {
                await _stream.ReadExactlyAsync(header, ct);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            var payload = new byte[BitConverter.ToUInt16(header, 0)];
            await _stream.ReadExactlyAsync(payload, ct);
            var packet = new Packet(BitConverter.ToUInt16(header, 2), payload);
            Trace?.Invoke($"[Recv] 0x{packet.Opcode:X4} ({payload.Length} bytes)");
            return packet;
        }
    }
}
