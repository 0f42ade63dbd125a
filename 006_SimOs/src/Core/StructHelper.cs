using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SimOs.Core;

public static class StructHelper
{
    /// <summary>
    /// Copies the struct through unmanaged memory using its marshalled layout, so the byte count is
    /// Marshal.SizeOf, which can differ from the managed size.
    /// </summary>
    public static byte[] GetBytes<T>(this T structure)
        where T : struct
    {
        int size = Marshal.SizeOf(structure);
        var arr = new byte[size];
        nint ptr = Marshal.AllocHGlobal(size);

        try
        {
            // Passing false skips freeing any old contents of the block. The block is fresh from
            // AllocHGlobal, so nothing there is meant to be freed.
            Marshal.StructureToPtr(structure, ptr, false);
            Marshal.Copy(ptr, arr, 0, size);
            return arr;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Writes a struct as its little-endian on-wire byte layout into a caller-supplied buffer with
    /// no marshalling allocations.
    /// </summary>
    /// <remarks>
    /// Only valid for structs whose layout exactly matches the device's little-endian wire format.
    /// For such structs it returns byte-for-byte the same bytes <see cref="GetBytes{T}(T)"/> would,
    /// but allocation-free.
    /// </remarks>
    public static int WriteBytes<T>(this T structure, Span<byte> destination)
        where T : unmanaged
    {
        MemoryMarshal.Write(destination, in structure);
        return Unsafe.SizeOf<T>();
    }

    /// <summary>
    /// Reads a T from its marshalled layout starting at offset. The caller must make sure offset
    /// plus the marshalled size of T fits inside bytes.
    /// </summary>
    public static T GetStruct<T>(this byte[] bytes, int offset)
        where T : struct
    {
        // Pinning keeps the array from moving while PtrToStructure reads from a raw address into
        // it.
        GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            var pinnedAddress = handle.AddrOfPinnedObject();
            return (T)Marshal.PtrToStructure(nint.Add(pinnedAddress, offset), typeof(T));
        }
        finally
        {
            handle.Free();
        }
    }
}
