/*
 * Converts circle regions between normalized coordinates and pixels, with the radius always
 * measured relative to image width.
 */
using System;

namespace SimOs.Core.Visualizer.Models;

public static class RegionCircleGeometry
{
    /// <summary>
    /// Returns center x, center y and radius in pixels. Without an explicit radius it uses half the
    /// smaller pixel side: width 0.2 and height 0.1 on a 1000×500 image give 200×50 pixels, so
    /// radius 25.
    /// </summary>
    public static (double, double, double) ResolvePixels(
        double x,
        double y,
        double width,
        double height,
        double? radius,
        double imageWidth,
        double imageHeight)
    {
        var pixelWidth = width * imageWidth;
        var pixelHeight = height * imageHeight;
        var pixelRadius = radius.HasValue
            ? radius.Value * imageWidth
            : Math.Min(pixelWidth, pixelHeight) / 2d;
        return (x * imageWidth + pixelWidth / 2d, y * imageHeight + pixelHeight / 2d, pixelRadius);
    }

    /// <summary>
    /// Gives the inscribed radius normalized by image width, matching how ResolvePixels scales a
    /// radius. The box above gives 25 / 1000 = 0.025.
    /// </summary>
    public static double RadiusForBox(double width, double height, double imageWidth, double imageHeight)
        => Math.Min(width * imageWidth, height * imageHeight) / 2d / imageWidth;
}
