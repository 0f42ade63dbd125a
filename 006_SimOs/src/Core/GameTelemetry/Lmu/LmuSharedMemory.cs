/*
 * Names of the LMU mapping and its events, a vehicle cap, and the struct that lays out the mapped
 * data in order.
 */
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Lmu;

internal static class LmuSharedMemory
{
    public const string DataMap = "LMU_Data";
    public const string DataEvent = "LMU_Data_Event";
    public const string LockMap = "LMU_SharedMemoryLockData";
    public const string LockEvent = "LMU_SharedMemoryLockEvent";
    public const int MaxVehicles = 104;
}

/// <summary>
/// Sequential layout places these four blocks in declaration order, so reordering them changes
/// every offset that follows.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct LmuSharedMemoryObjectOut
{
    public LmuGeneric generic;
    public LmuPaths paths;
    public LmuScoringData scoring;
    public LmuTelemetryData telemetry;
}
