using SimOs.Core.Diagnostics.Models;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Summary of the materials that made it into a bundle, surfaced to the caller as part of the
/// result.
/// </summary>
public sealed record BundleInventory(
    DateTime CreatedAt,
    string AppVersion,
    string? CrashDumpDirectory,
    bool LiveLogIncluded,
    DiagnosticSelection? ArchivedLogs,
    DiagnosticSelection? CrashDumps,
    int HelperLogCount,
    int DeviceCount,
    bool ConfigurationIncluded,
    string? ConfigurationIssue,
    int ProfileCount,
    int WindowsCaptured,
    int WindowsSkipped,
    int UsbNodeCount,
    LiveDeviceReport? LiveDevices = null,
    PreviousRunReport? PreviousRun = null,
    string? WerDumpDirectory = null,
    IReadOnlyList<string>? InstallerLogs = null,
    IReadOnlyList<string>? FatalErrorLogs = null,
    string? PreviousRunFatalErrorReport = null,
    IReadOnlyList<string>? LegacyEepromDumps = null,
    IReadOnlyList<string>? AnalogSignals = null,
    string? PreReleaseSummary = null);
