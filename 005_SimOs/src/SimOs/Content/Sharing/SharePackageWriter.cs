namespace SimOs.Content.Sharing;

using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Writes a single-payload share ZIP package in the form SharePackageReader reads: manifest.json,
/// the payload entry of the kind, an optional license.json and one assets/ entry per asset.
/// </summary>
public static class SharePackageWriter
{
    /// <summary>Manifest JSON: camelCase names, the kind by name, null fields left out.</summary>
    public static JsonSerializerOptions ManifestOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] Write(
        SharePackageKind kind,
        string payloadJson,
        IReadOnlyList<string> capabilities,
        string? exportedBy,
        DateTimeOffset? exportedAt,
        string? contentHash = null,
        SharePackageLicense? license = null,
        SharePackageAsset[]? assets = null)
    {
        ArgumentNullException.ThrowIfNull(payloadJson);
        ArgumentNullException.ThrowIfNull(capabilities);
        if (license?.Validate() is { } problem)
        {
            throw new ArgumentException(problem, nameof(license));
        }

        assets ??= [];
        var manifest = new SharePackageManifest
        {
            Format = SharePackageManifest.FormatName,
            FormatVersion = SharePackageManifest.CurrentFormatVersion,
            Kind = kind,
            Capabilities = capabilities,
            ExportedBy = exportedBy,
            ExportedAt = exportedAt,
            ContentHash = contentHash,
            Assets = assets.Select(asset => new SharePackageAssetEntry
            {
                Id = asset.Id,
                Path = SharePackageAssets.PathFor(asset.Id, asset.MediaType),
                MediaType = asset.MediaType,
                Length = asset.Bytes.Length,
                Sha256 = asset.Id,
            }).ToArray(),
        };

        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(archive, SharePackageNames.Manifest, JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestOptions));
            Add(archive, SharePackageNames.PayloadEntry(kind), Encoding.UTF8.GetBytes(payloadJson));
            if (license is not null)
            {
                Add(archive, SharePackageNames.License, JsonSerializer.SerializeToUtf8Bytes(license, SharePackageLicense.Options));
            }

            foreach (var entry in manifest.Assets)
            {
                Add(archive, entry.Path, assets.First(asset => asset.Id == entry.Id).Bytes);
            }
        }

        return stream.ToArray();
    }

    private static void Add(ZipArchive archive, string name, byte[] bytes)
    {
        using var entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        entry.Write(bytes);
    }
}
