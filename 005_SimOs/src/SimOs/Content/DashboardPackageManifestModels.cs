using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Content;

/// <summary>Dashboard package manifest describing a shareable dashboard bundle.</summary>
public sealed class DashboardPackageManifest
{
    /// <summary>Manifest format version.</summary>
    public string ManifestVersion { get; set; } = "simos-dashboard-package-2";

    /// <summary>Package identifier.</summary>
    public string PackageId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Dashboard display title.</summary>
    public string Title { get; set; } = "Shared Dashboard";

    /// <summary>Dashboard description.</summary>
    public string? Description { get; set; }

    /// <summary>Primary category for discovery filtering.</summary>
    public string? Category { get; set; }

    /// <summary>Semantic version of the package content.</summary>
    public string? Version { get; set; }

    /// <summary>Compatibility range for SimOS hosts (inclusive lower, exclusive upper).</summary>
    public SimOsVersionReq? CompatibleHostVersion { get; set; }

    /// <summary>Compatibility range for the dashboard format/layout version.</summary>
    public SimOsVersionReq? CompatibleDashboardVersion { get; set; }

    /// <summary>Creator display name or anonymous identifier.</summary>
    public string CreatorName { get; set; } = "Anonymous";

    /// <summary>ISO 8601 creation timestamp.</summary>
    public string CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToString("o");

    /// <summary>ISO 8601 last-updated timestamp.</summary>
    public string UpdatedAt { get; set; } = DateTimeOffset.UtcNow.ToString("o");

    /// <summary>Dashboard style family (e.g. dark, light).</summary>
    public string? Style { get; set; }

    /// <summary>Graph style preset for charting pods.</summary>
    public string? GraphStyle { get; set; }

    /// <summary>Search tags for discovery.</summary>
    public List<string> Tags { get; set; } = new();

    /// <summary>Icon identifier (maps to catalog icon registry).</summary>
    public string? Icon { get; set; }

    /// <summary>Preview thumbnail reference within the package (e.g. "assets/preview.png").</summary>
    public string? PreviewImage { get; set; }

    /// <summary>Relative path to the dashboard layout JSON within the package.</summary>
    public string LayoutPath { get; set; } = "layout.json";

    /// <summary>Relative path to the pods directory within the package.</summary>
    public string PodsDirectory { get; set; } = "pods";

    /// <summary>Relative path to the popups directory within the package.</summary>
    public string PopupsDirectory { get; set; } = "popups";

    /// <summary>Relative path to the overlays directory within the package.</summary>
    public string OverlaysDirectory { get; set; } = "overlays";

    /// <summary>Relative path to the assets directory within the package.</summary>
    public string AssetsDirectory { get; set; } = "assets";

    /// <summary>Relative path to the signature file within the package.</summary>
    public string SignaturePath { get; set; } = "signature.bin";

    /// <summary>Optional per-file content hashes for integrity verification.</summary>
    public Dictionary<string, string>? ContentHashes { get; set; }

    /// <summary>Marks licensed packages that intentionally omit raw pod, popup, and overlay payloads.</summary>
    public bool HasProtectedPayloads { get; set; }
}

/// <summary>Semantic version range for package compatibility checks.</summary>
/// <param name="Min">Inclusive lower bound.</param>
/// <param name="Max">Exclusive upper bound (or "*" for unlimited).</param>
public sealed record SimOsVersionReq(string Min, string Max);
