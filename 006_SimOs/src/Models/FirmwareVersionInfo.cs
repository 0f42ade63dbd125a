namespace SimOs.Models;

/// <summary>
/// One firmware release as the version list of the firmware service gives it.
/// </summary>
public sealed class FirmwareVersionInfo
{
    public string Version { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>The SHA-256 of the file, when the service publishes one.</summary>
    public string? Checksum { get; set; }

    /// <summary>The release channel the build was published on, when the service names one.</summary>
    public string ReleaseType { get; set; } = string.Empty;

    public override string ToString() => Version;
}
