/*
 * Defines immutable record types that carry diagnostic snapshots: host system details, a driver
 * conflict summary, component connection states and the live device list. They hold data only,
 * with no logic, and the diagnostics JSON context lists four of them at top level to serialize
 * with camelCase names and indentation.
 */
using System.Text.Json;
using SimOs.Core.Devices.Adapters;
using SimOs.Shared.Devices;
using IXTADOR.SimOS.Runtime;

namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// Every positional value must be given at construction; the init-only properties below are
/// optional and stay null unless set in an object initializer.
/// </summary>
public sealed record SystemInfoReport(
    string ApplicationVersion,
    string WindowsVersion,
    string ProductName,
    string CpuName,
    string TotalMemory,
    bool Elevated,
    string StartupMode,
    DateTime CapturedAt)
{
    public string? WindowsRelease { get; init; }
    public string? GraphicsDriverSummary { get; init; }
    public string? DisplaySummary { get; init; }
    public string? UsbControllerSummary { get; init; }
    public string? ConfigDriveFreeSpace { get; init; }
    public string? AppDataPath { get; init; }
    public string? ConfigurationPath { get; init; }
    public string? LogPath { get; init; }
}

public sealed record DriverConflictReport(
    string SourcePath,
    DateTime? FileTimeUtc,
    int Count,
    long LastDelayMilliseconds,
    string Message);

public sealed record ComponentStatusReport(
    bool SimOsUiConnected,
    string SimOsUiAddress,
    bool SimDashAvailable,
    string SimDashVersion,
    bool SimDashLogSocketsAvailable,
    string DisplaySerialNumber,
    bool DisplayWebUiConnected,
    GaugeSession? ActiveSession);

/// <summary>
/// CaptureFailure is set only through an initializer and is otherwise null.
/// </summary>
public sealed record LiveDeviceReport(DateTime CapturedAt, IReadOnlyList<LiveDeviceRecord> Devices)
{
    public string? CaptureFailure { get; init; }
}

/// <summary>
/// Parameters from Recovery onward have defaults, so callers may omit them; Managed defaults to
/// true and the rest to null.
/// </summary>
public sealed record LiveDeviceRecord(
    string? Name,
    string? UserAssignedName,
    string ConnectionState,
    bool Connected,
    string AdapterType,
    string? DeviceId,
    string? SerialNumber,
    Guid? PersistentId,
    string? RememberedSerialNumber,
    string? RememberedWheelType,
    string? UsbTreePath,
    string? FirmwareVersion,
    string? WheelName,
    DateTime? LastSeen,
    DeviceCorrelation Correlation,
    RecoveryWheelReport? Recovery = null,
    IoHealthReport? IoHealth = null,
    bool Managed = true,
    string? UsbIds = null,
    string? BodySerial = null,
    string? ScreenFirmware = null,
    LedDiagnostics? LedDiagnostics = null);
