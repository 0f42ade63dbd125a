namespace SimOs.Core.GameTelemetry.Detection;

public record GameInstallInfo
{
    public required string GameKey { get; init; }
    public required string DisplayName { get; init; }
    public string? InstallPath { get; init; }
    public string? PluginPath { get; init; }
    public PluginStatus PluginStatus { get; init; }

    /// <summary>Version string from the plugin installed in PluginPath. Null if not installed.</summary>
    public string? InstalledPluginVersion { get; init; }

    /// <summary>Version string of the plugin SimOs bundles as resource. Null if not bundled.</summary>
    public string? BundledPluginVersion { get; init; }

    /// <summary>SHA-256 of the plugin file content currently installed in PluginPath. Null if not installed.</summary>
    public string? InstalledPluginHash { get; init; }

    /// <summary>SHA-256 of the plugin SimOs bundles as resource. Null if not bundled.</summary>
    public string? BundledPluginHash { get; init; }

    /// <summary>
    /// True when the installed plugin is one SimOs deployed, its content hash differs from the
    /// bundled version, and the installed version is not strictly newer than the bundled one.
    /// </summary>
    public bool UpdateAvailable =>
        PluginStatus == PluginStatus.Ours
        && InstalledPluginHash != null
        && BundledPluginHash != null
        && !string.Equals(InstalledPluginHash, BundledPluginHash, StringComparison.OrdinalIgnoreCase)
        && !InstalledIsStrictlyNewer;

    public DetectionSource Source { get; init; }

    /// <summary>
    /// Derived only from InstallPath, which is set whenever detection found a directory.
    /// </summary>
    public bool IsInstalled => InstallPath != null;

    /// <summary>
    /// True when both versions parse and the installed one is greater than the bundled one,
    /// so a newer installed plugin never surfaces an update.
    /// </summary>
    private bool InstalledIsStrictlyNewer =>
        Version.TryParse(InstalledPluginVersion, out var installed)
        && Version.TryParse(BundledPluginVersion, out var bundled)
        && installed > bundled;
}
