/*
 * Blowfish in ECB mode over BouncyCastle's engine, in the game's byte order: each 32-bit half of
 * a block is stored little-endian, while the engine reads big-endian, so both halves are reversed
 * on the way in and out. Input is zero-padded to whole 8-byte blocks.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Legacy_Clientless.GameData.PK2
{
    public class Blowfish
    {
        private byte[] _key = Array.Empty<byte>();

        public void Initialize(byte[] key) => Initialize(key, 0, key.Length);

        public void Initialize(byte[] key, int offset, int length)
        {
            _key = new byte[length];
            Array.Copy(key, offset, _key, 0, length);
        }

        public byte[] Encode(byte[] data) => Process(data, true);

        public byte[] Decode(byte[] data) => Process(data, false);

        private byte[] Process(byte[] data, bool encrypt)
        {
            var engine = new BlowfishEngine();
            engine.Init(encrypt, new KeyParameter(_key));
            var output = new byte[(data.Length + 7) / 8 * 8];
            Array.Copy(data, output, data.Length);
            for (var offset = 0; offset < output.Length; offset += 8)
            {
                SwapHalves(output, offset);
                engine.ProcessBlock(output, offset, output, offset);
                SwapHalves(output, offset);
            }
            return output;
        }

        private static void SwapHalves(byte[] block, int offset)
        {
            Array.Reverse(block, offset, 4);
            Array.Reverse(block, offset + 4, 4);
        }
    }
}
