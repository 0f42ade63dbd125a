using System;
using System.Collections.Generic;
using SimOs.Core.Diagnostics.Models;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Snapshot of what a diagnostics bundle contains.
/// </summary>
public sealed record BundleInventory(
    DateTime CreatedAt,
    string AppVersion,
    string CrashDumpDirectory,
    bool LiveLogIncluded,
    DiagnosticSelection ArchivedLogs,
    DiagnosticSelection CrashDumps,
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
    string? PreReleaseSummary = null,
    SimHubLogsReport? SimHubLogs = null);
