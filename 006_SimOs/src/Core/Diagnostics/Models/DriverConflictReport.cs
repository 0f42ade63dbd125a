namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// Result of a driver conflict scan: the STM Bootloader INF files found,
/// the conflicting service names and the DFU devices whose driver does not match.
/// </summary>
public sealed record DriverConflictReport(
    List<string> StmBootloaderInfFiles,
    List<string> ConflictingServiceNames,
    List<DfuDeviceConflict> DfuDeviceConflicts,
    bool HasConflicts,
    DateTime ScannedAt);
