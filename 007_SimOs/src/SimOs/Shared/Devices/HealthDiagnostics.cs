/*
 * Two immutable records carry device health figures: free stack words for six tasks, plus
 * acquisition cycle counts, deadline misses, worst-case duration and uptime.
 */
namespace SimOs.Shared.Devices;

public sealed record StackDiagnostics(
    ushort UsbFreeWords,
    ushort AcquisitionFreeWords,
    ushort InputFreeWords,
    ushort SupervisorFreeWords,
    ushort LedFreeWords,
    ushort HousekeepingFreeWords);

public sealed record TimingDiagnostics(
    uint AcquisitionCycles,
    uint AcquisitionDeadlineMisses,
    uint AcquisitionMaxMicroseconds,
    uint UptimeMilliseconds);
