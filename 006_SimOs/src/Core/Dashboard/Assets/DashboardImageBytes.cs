using SimOs.Content.Sharing;

namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// The check every dashboard image passes before it is drawn, stored or brokered: a PNG, JPEG, WebP,
/// GIF or BMP header within the raster limits, and no more bytes than a package asset may hold.
/// </summary>
public static class DashboardImageBytes
{
    public static bool IsAcceptable(byte[]? bytes) => TryGetFormat(bytes, out _);

    public static bool TryGetPackageMediaType(byte[]? bytes, out string mediaType)
    {
        var acceptable = TryGetFormat(bytes, out var format);
        mediaType = acceptable ? DashboardRasterImage.MediaType(format) : "";
        return acceptable;
    }

    private static bool TryGetFormat(byte[]? bytes, out DashboardRasterFormat format)
    {
        format = default;
        return bytes is { Length: > 0 and <= SharePackageLimits.MaxAssetBytes }
            && DashboardRasterImage.TryReadHeader(bytes, out format, out var width, out var height)
            && DashboardRasterImage.IsWithinLimits(width, height);
    }
}
