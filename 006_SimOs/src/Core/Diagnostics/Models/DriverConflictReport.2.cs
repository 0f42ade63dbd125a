namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// Scan result for bootloader driver conflicts.
/// </summary>
public sealed record DriverConflictReport(
List<string> StmBootloaderInfFiles,
List<string> ConflictingServiceNames,
List<DfuDeviceConflict> DfuDeviceConflicts,
bool HasConflicts,
DateTime ScannedAt);
