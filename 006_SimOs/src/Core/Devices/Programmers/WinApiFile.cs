using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SimOs.Core.Devices.Programmers;

/// <summary>
/// One open handle on a HID device path, for writing and reading whole report structures.
/// </summary>
public sealed class WinApiFile(SafeFileHandle handle, FileAccess access) : IDisposable
{
    private readonly FileStream _stream = new(handle, access, 0);

    public void WriteStructure<T>(T structure) where T : struct
    {
        _stream.Write(structure.GetBytes());
        _stream.Flush();
    }

    public T ReadStructure<T>() where T : struct
    {
        var buffer = new byte[Marshal.SizeOf<T>()];
        _stream.ReadExactly(buffer);
        return buffer.GetStruct<T>(0);
    }

    public void Dispose() => _stream.Dispose();
}
