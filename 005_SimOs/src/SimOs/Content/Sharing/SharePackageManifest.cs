namespace SimOs.Content.Sharing;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Self-describing header of a share package: it names the format, the one kind, the codec and
/// every extension and asset a consumer may need.
/// </summary>
public sealed record SharePackageManifest
{
    public const string FormatName = "simos-share";

    /// <summary>The one supported format version.</summary>
    public const int CurrentFormatVersion = 1;

    public const string DeflateCodec = "deflate";
    public const string BrotliCodec = "brotli";

    public required string Format { get; init; }
    public required int FormatVersion { get; init; }
    public required SharePackageKind Kind { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, JsonElement>? Extensions { get; init; }
    public string? ExportedBy { get; init; }
    public DateTimeOffset? ExportedAt { get; init; }
    /// <summary>
    /// The codec defaults to deflate when not set.
    /// </summary>
    public string Codec { get; init; } = DeflateCodec;
    public string? ContentHash { get; init; }
    /// <summary>
    /// No default is given, so Assets is null unless it is set when the manifest is built.
    /// </summary>
    public IReadOnlyList<SharePackageAssetEntry> Assets { get; init; }
}

/// <summary>Entry names of a share package, fixed so every producer and consumer agree.</summary>
internal static class SharePackageNames
{
    internal const string Manifest = "manifest.json";
    internal const string License = "license.json";

    /// <summary>
    /// Any kind other than LedProfile or LedRules, including values added later, maps to
    /// "dashboard.json".
    /// </summary>
    internal static string PayloadEntry(SharePackageKind kind) => kind switch
    {
        SharePackageKind.LedProfile => "profile.json",
        SharePackageKind.LedRules => "rules.json",
        _ => "dashboard.json",
    };

    /// <summary>A payload file of a different kind must never be accepted as the one this package holds.</summary>
    internal static bool IsOtherPayload(string name, string expectedPayload) =>
        name != expectedPayload
        && (name is "profile.json" or "rules.json" or "dashboard.json");
}
