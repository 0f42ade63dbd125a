/*
 * Five fixed 260-byte buffers that are copied inline when marshaled, 1300 bytes in all; each holds
 * raw bytes, not a string.
 */
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Lmu;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct LmuPaths
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
    public byte[] userData;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
    public byte[] customVariables;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
    public byte[] stewardResults;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
    public byte[] playerProfile;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
    public byte[] pluginsFolder;
}
