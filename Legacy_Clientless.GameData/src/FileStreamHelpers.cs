/*
 * Reads and writes a structure at the stream's current position by moving exactly its marshaled
 * size in bytes. The conversion between bytes and structure is done by ByteArrayHelpers.
 */
using Legacy_Clientless.GameData.PK2;
using System.IO;

namespace Legacy_Clientless.GameData.PK2
{
    public static class FileStreamHelpers
    {

        public static T Read<T>(this FileStream stream)
        {
            byte[] buffer = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(T))];
            stream.Read(buffer, 0, buffer.Length);
            return ByteArrayHelpers.FromByteArray<T>(buffer);
        }

        public static void Write<T>(this FileStream stream, T value)
        {
            byte[] buffer = ByteArrayHelpers.ToByteArray(value);
            stream.Write(buffer, 0, buffer.Length);
        }
    }
}
