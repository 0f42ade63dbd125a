/*
 * Draws a one-pixel divider through the middle of its bounds, vertical or horizontal as the
 * definition says, in the label color at 30% of its alpha; the hash covers just that color and the
 * orientation.
 */
using SimOs.Core.Dashboard.Data;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Draws a thin divider line.
/// </summary>
public sealed class SeparatorComponentRenderer : IComponentRenderer
{
    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var lineColor = style.Label;
        var paint = SkiaRenderCache.GetStrokePaint(
            lineColor.WithAlpha((byte)(style.Label.Alpha * 0.3)), 1f);

        if (ctx.Definition.IsVertical)
        {
            var x = bounds.MidX;
            // Both ends of the line are pulled in 2 px from the edges of the bounds.
            canvas.DrawLine(x, bounds.Top + 2, x, bounds.Bottom - 2, paint);
        }
        else
        {
            var y = bounds.MidY;
            canvas.DrawLine(bounds.Left + 2, y, bounds.Right - 2, y, paint);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(style.Label);
        hash.Add(ctx.Definition.IsVertical);
        return hash.ToHashCode();
    }
}
