/*
 * Defines the image media types a share package accepts and maps each to a file extension. Assets
 * get as their id the SHA-256 hex of their bytes and are placed under the assets folder with that
 * extension.
 */
namespace SimOs.Content.Sharing;

/// <summary>Canonical, package-owned image media. The identifier is the SHA-256 of the exact image bytes.</summary>
public sealed record SharePackageAsset(string Id, string MediaType, byte[] Bytes);

/// <summary>In-memory vocabulary and validation for package image assets.</summary>
public static class SharePackageAssets
{
    public const string Folder = "assets/";
    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";
    public const string WebP = "image/webp";
    public const string Gif = "image/gif";
    public const string Bmp = "image/bmp";

    /// <summary>
    /// Any other media type, including a differently cased one, yields an empty extension and
    /// false, because the switch compares exact strings.
    /// </summary>
    public static bool TryGetExtension(string mediaType, out string extension)
        => (extension = mediaType switch
        {
            Png => "png",
            Jpeg => "jpg",
            WebP => "webp",
            Gif => "gif",
            Bmp => "bmp",
            _ => string.Empty,
        }).Length > 0;

    /// <summary>
    /// Example: id X with image/jpeg gives "assets/X.jpg"; an unsupported type throws instead of
    /// returning a path.
    /// </summary>
    public static string PathFor(string id, string mediaType)
        => TryGetExtension(mediaType, out var extension)
            ? Folder + id + "." + extension
            : throw new ArgumentException("Mediatyp stöds inte.", nameof(mediaType));

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form Sha256Hex produces; null, uppercase or
    /// other lengths fail.
    /// </summary>
    public static bool IsAssetId(string? value)
        => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The id is always derived from the bytes, so identical images get the same id.
    /// </summary>
    public static SharePackageAsset Create(string mediaType, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return TryGetExtension(mediaType, out _)
            ? new SharePackageAsset(ContentHashes.Sha256Hex(bytes), mediaType, bytes)
            : throw new ArgumentException("Mediatyp stöds inte.", nameof(mediaType));
    }
}

/// <summary>Manifest identity for one reachable local package image asset.</summary>
public sealed record SharePackageAssetEntry
{
    public required string Id { get; init; }
    public required string Path { get; init; }
    public required string MediaType { get; init; }
    public required long Length { get; init; }
    public required string Sha256 { get; init; }
}
