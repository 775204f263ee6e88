/*
 * Compares byte arrays element by element and converts between byte arrays and structures. Each
 * conversion pins the array and has the marshaler copy the structure's unmanaged layout into or
 * out of it.
 */
using System.Runtime.InteropServices;

namespace Legacy_Clientless.GameData.PK2
{
    public static class ByteArrayHelpers
    {
        public static bool IsSame(this byte[] objA, byte[] objB)
        {
            // Two null arrays count as equal, while a null array against a non-null one is
            // unequal.
            if (objA == null && objB != null || objB == null && objA != null)
                return false;
            else if(objA == null)
                return true;
            else if (objA.Length != objB.Length)
                return false;

            for (int i = 0; i < objA.Length; i++)
            {
                if (objA[i] != objB[i])
                    return false;
            }
            return true;
        }

        public static T FromByteArray<T>(byte[] bytes)
        {
            // Pinning stops the garbage collector from moving the array while its address is in
            // use.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        #pragma warning disable 618
            T structure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
        #pragma warning restore 618
            handle.Free();
            return structure;
        }

        public static byte[] ToByteArray<T>(T value)
        {
            // The buffer length is the marshaled size of T, so a struct that marshals to 8 bytes
            // yields an 8-byte array.
            var objSize = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[objSize];
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        #pragma warning disable 618
            Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
        #pragma warning restore 618
            handle.Free();
            return buffer;
        }
    }
}
