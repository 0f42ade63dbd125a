/*
 * Pair of scale factors mapping renderer pixel geometry onto WPF canvas units, with no offset.
 */
using System.Windows;

namespace SimOs.Core.Dashboard.Design;

/// <summary>Maps renderer-space geometry into WPF canvas space.</summary>
public readonly record struct DesignCanvasTransform(double ScaleX, double ScaleY)
{
    public static DesignCanvasTransform Identity => new(1, 1);

    public static DesignCanvasTransform FromSizes(
        double renderWidth,
        double renderHeight,
        double canvasWidth,
        double canvasHeight)
    {
        // Any non-positive size returns Identity, which also prevents a division by zero.
        if (renderWidth <= 0 || renderHeight <= 0 || canvasWidth <= 0 || canvasHeight <= 0)
        {
            return Identity;
        }

        // Example: a 800x480 render shown on a 400x240 canvas gives scales of 0.5 and 0.5.
        return new DesignCanvasTransform(
            canvasWidth / renderWidth,
            canvasHeight / renderHeight);
    }

    public Rect ToCanvas(SkiaSharp.SKRect bounds) =>
        new(
            bounds.Left * ScaleX,
            bounds.Top * ScaleY,
            bounds.Width * ScaleX,
            bounds.Height * ScaleY);
}
