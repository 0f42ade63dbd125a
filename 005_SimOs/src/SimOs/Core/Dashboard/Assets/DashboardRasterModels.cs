namespace SimOs.Core.Dashboard.Assets;

public enum DashboardImageKind
{
    ComponentImage,
    BackgroundImage,
}

/// <summary>
/// Raster formats a dashboard image may use.
/// </summary>
public enum DashboardRasterFormat
{
    Png,
    Jpeg,
    WebP,
    Gif,
    Bmp,
}

/// <summary>
/// Limits on raster images carried by a dashboard.
/// </summary>
public static class DashboardRasterLimits
{
    /// <summary>
    /// Per-image side cap of 2048 px; a 2048x2048 image is 4 Mi pixels, half of MaxTotalPixels.
    /// </summary>
    public const int MaxSide = 2048;
    /// <summary>
    /// 8L * 1024 * 1024 = 8,388,608 pixels, held as long for summing.
    /// </summary>
    public const long MaxTotalPixels = 8L * 1024 * 1024;
    public const int MaxAssets = 32;
}
