/*
 * Draws a vector icon from a path string looked up through SkiaRenderCache. The icon is scaled
 * uniformly to fit 80% of the bounds, centred, and filled in the label colour or the accent
 * colour. The hash covers the path string and those colours.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

public sealed class IconComponentRenderer : IComponentRenderer
{
    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var iconPath = ctx.ResolvedIconPath ?? ctx.Definition.IconPath;
        // A resolved path from the context takes precedence over the definition's path; an empty
        // path means no icon is drawn.
        if (string.IsNullOrEmpty(iconPath))
        {
            return;
        }

        var skPath = SkiaRenderCache.GetPath(iconPath);
        // Nothing is drawn when the cache returns no path for the string.
        if (skPath is null)
        {
            return;
        }

        var pathBounds = skPath.Bounds;
        // A zero width or height is rejected because the scale below divides by both; a flat
        // horizontal path, for example, has height 0.
        if (pathBounds.IsEmpty || pathBounds.Width == 0 || pathBounds.Height == 0)
        {
            return;
        }

        // Fit into bounds with padding 
        const float paddingPct = 0.8f;
        var targetW = bounds.Width * paddingPct;
        var targetH = bounds.Height * paddingPct;

        var scaleX = targetW / pathBounds.Width;
        var scaleY = targetH / pathBounds.Height;
        // Taking the smaller scale keeps the aspect ratio. A 20x10 path in 100x100 bounds targets
        // 80x80, so the scale is min(4, 8) = 4 and the icon draws at 80x40.
        var scale = Math.Min(scaleX, scaleY);

        var drawW = pathBounds.Width * scale;
        var drawH = pathBounds.Height * scale;

        // Subtracting the scaled left and top cancels any offset of the path from its origin, so
        // the path's own box is centred rather than the point (0,0).
        var x = bounds.MidX - drawW / 2f - pathBounds.Left * scale;
        var y = bounds.MidY - drawH / 2f - pathBounds.Top * scale;

        // Save and Restore bracket the translate and scale so later drawing on the same canvas is
        // not transformed.
        canvas.Save();
        canvas.Translate(x, y);
        canvas.Scale(scale);

        var paint = SkiaRenderCache.GetFillPaint(style.IsLabel ? style.Label : style.Accent);
        canvas.DrawPath(skPath, paint);

        canvas.Restore();
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(ctx.ResolvedIconPath ?? ctx.Definition.IconPath);
        hash.Add(style.Accent);
        hash.Add(style.Label);
        hash.Add(style.IsLabel);
        return hash.ToHashCode();
    }

    void IComponentRenderer.Render(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        Render(canvas, bounds, in style, bag, in ctx);
    }

    int IComponentRenderer.ComputeContentHash(
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        return ComputeContentHash(in style, bag, in ctx);
    }
}
