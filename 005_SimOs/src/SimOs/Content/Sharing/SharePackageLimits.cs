namespace SimOs.Content.Sharing;

/// <summary>
/// Size limits on a shared package file.
/// </summary>
public static class SharePackageLimits
{
    /// <summary>
    /// Largest accepted file.
    /// </summary>
    public const long MaxFileBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Largest accepted payload.
    /// </summary>
    public const int MaxPayloadBytes = 8 * 1024 * 1024;

    /// <summary>Most entries a package may hold.</summary>
    public const int MaxEntries = 64;

    /// <summary>Largest accepted manifest.</summary>
    public const int MaxManifestBytes = 64 * 1024;

    /// <summary>Decompression-bomb guard on the summed expanded size.</summary>
    public const long MaxDecompressedBytes = 64L * 1024 * 1024;

    /// <summary>Largest single asset member.</summary>
    public const int MaxAssetBytes = 16 * 1024 * 1024;

    /// <summary>The LICENSE member.</summary>
    public const int MaxLicenseBytes = 16 * 1024;
}
