using SkiaSharp;

namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// Shared image-safety predicates that refuse likely decompression bombs before their
/// pixels are decoded.
/// </summary>
public static class DashboardImageDecoding
{
    /// <summary>
    /// Cheap pre-flight for asset keys: reads the header only and checks the format and
    /// dimensions, so unsafe bytes never reach a full decode. Bytes the codec cannot
    /// read, or of another format, are refused. Keys that are not asset keys pass.
    /// </summary>
    public static bool MayDecode(string? key, byte[] bytes)
    {
        if (!DashboardAssetKeys.IsAssetKey(key))
        {
            return true; // only asset keys are vetted here
        }

        // Creating a codec reads only the header, and the dimension check runs before any pixels
        // are decoded.
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        // A null codec means unreadable bytes, which are refused.
        return codec is not null && codec.EncodedFormat switch
        {
            SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg
                or SKEncodedImageFormat.Webp or SKEncodedImageFormat.Gif
                or SKEncodedImageFormat.Bmp => true,
            _ => false,
        } && DashboardRasterImage.IsWithinLimits(codec.Info.Width, codec.Info.Height);
    }
}
