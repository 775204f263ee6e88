using System;
using System.Text;

namespace Legacy_Clientless.GameData.PK2
{
    public static class BlowfishHelpers
    {
        public static void Initialize(this Blowfish blowfish, String asciiKey)
        {
            // With the ten zero bytes, the key is just the ASCII bytes of the password.
            blowfish.Initialize(asciiKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
        }

        public static void Initialize(this Blowfish blowfish, String asciiKey, byte[] baseKey)
        {
            // Get the string length
            byte keylen = (byte)asciiKey.Length;

            // Limit total length to maximum of 56
            if (keylen > 56) keylen = 56;

            // Get ascii key bytes
            byte[] asciiBytes = Encoding.ASCII.GetBytes(asciiKey);

            // Generate the full key
            byte[] finalKey = new byte[56];
            // The base key must be at most 56 bytes or the copy throws; bytes past its length stay
            // zero.
            Array.ConstrainedCopy(baseKey, 0, finalKey, 0, baseKey.Length);

            // XOR with the ascii bytes to get the actual key
            byte[] key = new byte[keylen];
            for (byte i = 0; i < keylen; i++)
            {
                // The password is not padded, so a key of n characters yields an n-byte key; an
                // empty password gives an empty key.
                key[i] = (byte)(asciiBytes[i] ^ finalKey[i]);
            }

            // Initialize blowfish
            blowfish.Initialize(key);
        }
    }
}
