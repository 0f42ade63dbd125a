/*
 * Marshaled application state with 4-byte packing; the fixed-length arrays are copied inline, so
 * their byte counts are part of the layout.
 */
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Lmu;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct LmuApplicationStateV01
{
    public nint mAppWindow;
    public uint mWidth;
    public uint mHeight;
    public uint mRefreshRate;
    public uint mWindowed;
    public byte mOptionsLocation;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    public byte[] mOptionsPage;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 204)]
    public byte[] mExpansion;
}
