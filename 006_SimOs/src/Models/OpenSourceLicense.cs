namespace SimOs.Models;

/// <summary>One entry of the open-source licence list shipped as SimOs.Licenses.all-licenses.json.</summary>
public sealed class OpenSourceLicense
{
    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Authors { get; set; } = string.Empty;

    public string LicenseType { get; set; } = string.Empty;

    public string LicenseText { get; set; } = string.Empty;

    public string LicenseUrl { get; set; } = string.Empty;

    /// <summary>A bundled component rather than a NuGet package.</summary>
    public bool IsThirdPartyProject { get; set; }
}
