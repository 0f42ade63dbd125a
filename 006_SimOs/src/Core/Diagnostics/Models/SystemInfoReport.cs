namespace SimOs.Core.Diagnostics.Models;

/// <summary>Represents a snapshot of the host system properties collected by the Diagnostics module.</summary>
public sealed record SystemInfoReport(
    string Processor,
    string Motherboard,
    string BiosVersion,
    string OsVersion,
    string DotNetVersion,
    bool IsRunningAsAdmin,
    string AppVersion,
    DateTime CollectedAt)
{
    /// <summary>The OS release summary.</summary>
    public string WindowsRelease { get; init; } = "Unknown";

    /// <summary>The collected graphics driver package summary.</summary>
    public string GraphicsDriverSummary { get; init; } = "Unknown";

    /// <summary>The collected display summary.</summary>
    public string DisplaySummary { get; init; } = "Unknown";

    /// <summary>The current USB controller summary.</summary>
    public string UsbControllerSummary { get; init; } = "Unknown";

    /// <summary>The computed config drive free space summary.</summary>
    public string ConfigDriveFreeSpace { get; init; } = "Unknown";

    /// <summary>The resolved shared app data path.</summary>
    public string AppDataPath { get; init; } = "Unknown";

    /// <summary>The resolved shared configuration path.</summary>
    public string ConfigurationPath { get; init; } = "Unknown";

    /// <summary>The resolved shared log path.</summary>
    public string LogPath { get; init; } = "Unknown";
}
