using System.Text.Json.Nodes;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// One image a dashboard names: the kind of slot and the key written in the layout.
/// </summary>
public readonly record struct DashboardImageReference(DashboardImageKind Kind, string Key);

/// <summary>
/// Every image a layout names, each once, as its saved JSON carries it.
/// </summary>
public static class DashboardImageReferences
{
    public static IReadOnlyList<DashboardImageReference> Collect(DashboardLayout layout)
        => DashboardJsonImages.Collect(JsonNode.Parse(DashboardLayoutJson.Serialize(layout))!.AsObject())
            .Select(image => image.Reference).Distinct().ToList();
}

/// <summary>
/// Layout keys of package-owned image assets, written "asset:&lt;id&gt;" where the id is the
/// asset's SHA-256.
/// </summary>
public static class DashboardAssetKeys
{
    private const string Scheme = "asset:";

    public static string For(string id)
        => SharePackageAssets.IsAssetId(id) ? Scheme + id : throw new ArgumentException("Not an asset id.", nameof(id));

    public static bool TryGetId(string key, out string id)
    {
        id = key is not null && key.StartsWith(Scheme, StringComparison.Ordinal) ? key[Scheme.Length..] : string.Empty;
        return SharePackageAssets.IsAssetId(id);
    }

    public static bool IsAssetKey(string? key) => key is not null && TryGetId(key, out _);

    /// <summary>An http or https address, which nothing loads from a shared dashboard.</summary>
    public static bool IsRemote(string key)
        => Uri.TryCreate(key?.Trim(), UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
