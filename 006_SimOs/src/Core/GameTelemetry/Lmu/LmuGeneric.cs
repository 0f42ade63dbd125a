/*
 * Marshaled header holding 16 event words, a version, a torque float, then the nested application
 * state.
 */
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Lmu;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct LmuGeneric
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public uint[] events;
    public int gameVersion;
    public float FFBTorque;
    public LmuApplicationStateV01 appInfo;
}
