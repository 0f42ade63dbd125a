/*
 * Draws either a vector path scaled to fill the bounds, painted with the style's gradient or
 * accent fill and an optional border, or, when no usable path exists, the style painter's plain
 * background and border. The path text comes from the style override first and the definition
 * second, and that same choice feeds the content hash. TryCreatePath returns a new transformed
 * copy that its caller owns and must dispose.
 */
using SimOs.Core.Dashboard.Data;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Draws a shape — either an SVG path (IconPath) or a filled background.
/// </summary>
public sealed class ShapeComponentRenderer : IComponentRenderer
{
    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        // Null, blank or unparsable path data, and paths with no area, all fall through to the
        // plain background branch.
        if (TryCreatePath(style.IconPathOverride ?? ctx.Definition.IconPath, bounds, out var shapePath))
        {
            // The transformed copy belongs to this call, so it is disposed after both the fill and
            // the border are drawn.
            using (shapePath)
            {
                // The fill is drawn before the border so that the stroke sits on top of it.
                DrawPathFill(canvas, bounds, shapePath, in style);
                DrawPathBorder(canvas, bounds, shapePath, in style);
            }
        }
        else
        {
            ComponentStylePainter.DrawBackground(canvas, bounds, in style, style.Accent);
            ComponentStylePainter.DrawBorder(canvas, bounds, in style, style.Border);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(style.Accent);
        hash.Add(style.CornerRadius);
        hash.Add(style.CornerRadiusTopLeft);
        hash.Add(style.CornerRadiusTopRight);
        hash.Add(style.CornerRadiusBottomRight);
        hash.Add(style.CornerRadiusBottomLeft);
        hash.Add(style.Opacity);
        hash.Add(style.Border);
        hash.Add(style.BorderThickness);
        hash.Add(style.BackgroundGradientStart);
        hash.Add(style.BackgroundGradientEnd);
        hash.Add(style.BackgroundGradientAngle);
        hash.Add(style.BorderGradientStart);
        hash.Add(style.BorderGradientEnd);
        hash.Add(style.BorderGradientAngle);
        hash.Add(style.IconPathOverride ?? ctx.Definition.IconPath);
        return hash.ToHashCode();
    }

    internal static bool TryCreatePath(string? pathData, SKRect bounds, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SKPath? path)
    {
        path = null;
        if (string.IsNullOrWhiteSpace(pathData))
            return false;

        var parsed = SkiaRenderCache.GetPath(pathData);
        if (parsed is null)
            return false;

        var srcBounds = parsed.Bounds;
        // A path with no width or height, such as a single horizontal line, cannot be scaled into
        // the bounds, so it is refused.
        if (srcBounds.IsEmpty || srcBounds.Width <= 0 || srcBounds.Height <= 0)
            return false;

        // Scaling is set separately for each axis, so the path is stretched to fill the bounds and
        // its aspect ratio is not kept.
        var scaleX = bounds.Width / srcBounds.Width;
        var scaleY = bounds.Height / srcBounds.Height;

        // The offset maps the path's own left and top edges onto the bounds: source 2..22 drawn
        // into a 0..40 box gives scale 2 and offset -4, so 2 maps to 0 and 22 maps to 40.
        var offsetX = bounds.Left - srcBounds.Left * scaleX;
        var offsetY = bounds.Top - srcBounds.Top * scaleY;

        // Clone cached path and apply transform — cached path is shared and must not be modified
        path = new SKPath(parsed);
        var matrix = SKMatrix.CreateScaleTranslation(scaleX, scaleY, offsetX, offsetY);
        path.Transform(matrix);
        return true;
    }

    private static void DrawPathFill(SKCanvas canvas, SKRect bounds, SKPath path, in ResolvedComponentStyle style)
    {
        // The gradient is used only when both of its ends are set; if either is missing, the solid
        // accent fill is used instead.
        if (style.BackgroundGradientStart != SKColor.Empty &&
            style.BackgroundGradientEnd != SKColor.Empty)
        {
            using var shader = DashRenderKit.CreateLinearGradient(
                bounds,
                ComponentStylePainter.ApplyOpacity(style.BackgroundGradientStart, style.Opacity),
                ComponentStylePainter.ApplyOpacity(style.BackgroundGradientEnd, style.Opacity),
                style.BackgroundGradientAngle);
            // The shader and the paint are created on each call and disposed by the using
            // declarations.
            using var paint = new SKPaint { Shader = shader, IsAntialias = true };
            canvas.DrawPath(path, paint);
        }
        else
        {
            var color = ComponentStylePainter.ApplyOpacity(style.Accent, style.Opacity);
            // A color left fully transparent after opacity is applied is skipped rather than
            // drawn.
            if (color.Alpha > 0)
                canvas.DrawPath(path, SkiaRenderCache.GetFillPaint(color));
        }
    }

    private static void DrawPathBorder(SKCanvas canvas, SKRect bounds, SKPath path, in ResolvedComponentStyle style)
    {
        // A zero or negative border thickness means no border at all, whatever the border colors
        // are.
        if (style.BorderThickness <= 0) return;

        if (style.BorderGradientStart != SKColor.Empty &&
            style.BorderGradientEnd != SKColor.Empty)
        {
            using var shader = DashRenderKit.CreateLinearGradient(
                bounds,
                ComponentStylePainter.ApplyOpacity(style.BorderGradientStart, style.Opacity),
                ComponentStylePainter.ApplyOpacity(style.BorderGradientEnd, style.Opacity),
                style.BorderGradientAngle);
            using var paint = new SKPaint
            {
                Shader = shader,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = style.BorderThickness
            };
            canvas.DrawPath(path, paint);
        }
        else
        {
            // The solid border gets the same opacity as the fill.
            var borderColor = ComponentStylePainter.ApplyOpacity(style.Border, style.Opacity);
            canvas.DrawPath(path, SkiaRenderCache.GetStrokePaint(borderColor, style.BorderThickness));
        }
    }
}
