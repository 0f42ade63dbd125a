/*
 * Collects where a diagnostic bundle reads and writes files, and builds a default set with every
 * user path under one application folder in the user's documents.
 */
using SimOs.Core.CrashHandling;
using System;
using System.IO;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// The last three members are optional and stay null when a caller leaves them out.
/// </summary>
public sealed record DiagnosticBundlePaths(
    string BundleDirectory,
    string DevicesDirectory,
    string ProfilesDirectory,
    string HelperLogDirectory,
    string CrashDumpDirectory,
    string ConfigurationFilePath,
    WerDumpSource? WerDumps = null,
    string? InstallerLogDirectory = null,
    string? WheelChecksDirectory = null)
{
    public static DiagnosticBundlePaths CreateDefault()
    {
        var userDocuments = UserDocuments.Folder;
        var userModsRoot = Path.Combine(userDocuments, "IXTADOR simOS");
        // Installer logs come from beside the running binaries, and the crash-dump source is read
        // for the current process when this is called.
        return new DiagnosticBundlePaths(
            BundleDirectory: Path.Combine(userModsRoot, "DiagnosticBundles"),
            DevicesDirectory: Path.Combine(userModsRoot, "Devices"),
            ProfilesDirectory: Path.Combine(userModsRoot, "Profiles"),
            HelperLogDirectory: Path.Combine(userModsRoot, "Logs", "Helper"),
            CrashDumpDirectory: Path.Combine(userModsRoot, "CrashDumps"),
            ConfigurationFilePath: Path.Combine(userModsRoot, "userConfiguration.json"),
            WerDumps: WerLocalDumps.ReadSourceForCurrentProcess(),
            InstallerLogDirectory: Path.Combine(AppContext.BaseDirectory, "Logs"),
            WheelChecksDirectory: Path.Combine(userModsRoot, "WheelChecks"));
    }
}
