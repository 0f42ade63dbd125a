using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Models;

using SkiaSharp;

namespace SimOs.Core.Dashboard.Serialization;

public static class DashboardThumbnailGenerator
{
    /// <summary>
    /// 240x136 is roughly a 16:9 aspect ratio.
    /// </summary>
    private const int ThumbnailWidth = 240;
    private const int ThumbnailHeight = 136;

    /// <summary>
    /// Renders the layout composited (backdrop plus components) and saves it as a
    /// preview image next to the dashboard file. Best-effort: failures are swallowed.
    /// </summary>
    public static void GenerateThumbnail(DashboardLayout layout, SkiaDashboardLayerCompositor compositor, string dashboardFilePath)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(compositor);

        try
        {
            var directory = Path.GetDirectoryName(dashboardFilePath);
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            var outputFileName = Path.GetFileNameWithoutExtension(dashboardFilePath) + ".preview.png";
            var outputPath = Path.Combine(directory, outputFileName);

            GenerateThumbnail(layout, compositor, outputPath, ThumbnailWidth, ThumbnailHeight);
        }
        catch
        {
            // Thumbnail generation is best-effort; don't throw
        }
    }

    /// <summary>
    /// Renders the layout composited (backdrop plus components) against empty
    /// telemetry and saves it.
    /// </summary>
    public static void GenerateThumbnail(
        DashboardLayout layout,
        SkiaDashboardLayerCompositor compositor,
        string outputPath,
        int width,
        int height)
    {
        GenerateThumbnail(layout, compositor, outputPath, TelemetryData.NullData(), width, height);
    }

    /// <summary>
    /// Renders the layout composited (backdrop plus components) against the given
    /// telemetry and saves it.
    /// </summary>
    public static void GenerateThumbnail(
        DashboardLayout layout,
        SkiaDashboardLayerCompositor compositor,
        string outputPath,
        TelemetryData telemetryData,
        int width,
        int height)
    {
        // SKSurface.Create returns null for invalid sizes such as zero or negative dimensions;
        // then nothing is written.
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (surface is null)
        {
            return;
        }

        var canvas = surface.Canvas;

        var displaySize = new SKSize(width, height);
        var context = new SkiaDashboardRenderContext
        {
            Layout = layout,
            Theme = layout.Theme,
            DisplaySize = displaySize
        };

        compositor.Render(canvas, telemetryData, context);

        // Flush ensures all drawing reaches the surface before the snapshot.
        canvas.Flush();

        using var image = surface.Snapshot();
        // The quality value has no effect on PNG, which is lossless.
        using var data = image.Encode(SKEncodedImageFormat.Png, 85);

        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create overwrites any existing preview.
        using var stream = File.Create(outputPath);
        data.SaveTo(stream);
    }
}
