/*
 * Draws coloured lines along edges of a component's bounds, each with an optional filled path
 * shape, and hashes the resolved result. For each marker, ResolveState takes its colour from a
 * theme token or a fixed colour and lets conditional rules change the colour and visibility.
 * Render and ComputeHash both go through ResolveState, so changes driven by rules show up in the
 * hash. Render then strokes the line on its edge, and RenderMarkerPath fits the path into a box
 * placed along that edge.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

internal static class ZoneMarkerRenderer
{
    public static int ComputeHash(
        IReadOnlyList<ZoneMarkerDefinition>? markers,
        PropertyBag? bag,
        PropertyRegistry? registry,
        TelemetryData? frame,
        DashboardTheme? theme)
    {
        if (markers == null || markers.Count <= 0)
        {
            return 0;
        }

        // The marker count seeds the hash, and each marker adds its resolved colour and visibility
        // as well as its geometry, so a rule that hides or recolours a marker changes the hash.
        int hash = markers.Count;
        foreach (ZoneMarkerDefinition marker in markers)
        {
            (ArgbColor color, bool visible) = ResolveState(marker, bag, registry, frame, theme);
            hash = HashCode.Combine(hash, marker.Edge, marker.Thickness, color, visible);
            hash = HashCode.Combine(hash, marker.MarkerPath, marker.MarkerWidth, marker.MarkerHeight, marker.MarkerPlacement);
        }

        return hash;
    }

    public static void Render(
        SKCanvas canvas,
        SKRect bounds,
        IReadOnlyList<ZoneMarkerDefinition>? markers,
        PropertyBag? bag,
        PropertyRegistry? registry,
        TelemetryData? frame,
        DashboardTheme? theme,
        float opacity)
    {
        if (markers == null || markers.Count <= 0)
        {
            return;
        }

        foreach (ZoneMarkerDefinition marker in markers)
        {
            (ArgbColor color, bool visible) = ResolveState(marker, bag, registry, frame, theme);
            // A negative thickness counts as zero; a hidden, zero-thickness or fully transparent
            // marker draws neither its line nor its path.
            float thickness = Math.Max(0, (float)marker.Thickness);
            if (!visible || thickness <= 0 || color.A == 0)
            {
                continue;
            }

            SKColor markerColor = ComponentStylePainter.ApplyOpacity(new SKColor(color.R, color.G, color.B, color.A), opacity);
            // Applying the component opacity can still bring alpha to zero, and that case is
            // skipped too.
            if (markerColor.Alpha == 0)
            {
                continue;
            }

            (SKPoint start, SKPoint end) = ResolveLine(bounds, marker.Edge, thickness);
            using SKPaint paint = new()
            {
                Color = markerColor,
                IsAntialias = true,
                StrokeCap = SKStrokeCap.Round,
                StrokeWidth = thickness,
                Style = SKPaintStyle.Stroke
            };
            canvas.DrawLine(start, end, paint);
            RenderMarkerPath(canvas, bounds, marker, markerColor, thickness);
        }
    }

    private static (SKPoint Start, SKPoint End) ResolveLine(SKRect bounds, ZoneMarkerEdge edge, float thickness)
    {
        // The line is inset by half its thickness so the stroke stays inside the bounds on that
        // edge; any edge value other than Top, Right or Bottom draws on the left.
        float inset = thickness / 2f;
        return edge switch
        {
            ZoneMarkerEdge.Top => (new SKPoint(bounds.Left, bounds.Top + inset), new SKPoint(bounds.Right, bounds.Top + inset)),
            ZoneMarkerEdge.Right => (new SKPoint(bounds.Right - inset, bounds.Top), new SKPoint(bounds.Right - inset, bounds.Bottom)),
            ZoneMarkerEdge.Bottom => (new SKPoint(bounds.Left, bounds.Bottom - inset), new SKPoint(bounds.Right, bounds.Bottom - inset)),
            _ => (new SKPoint(bounds.Left + inset, bounds.Top), new SKPoint(bounds.Left + inset, bounds.Bottom))
        };
    }

    private static void RenderMarkerPath(SKCanvas canvas, SKRect bounds, ZoneMarkerDefinition marker, SKColor color, float thickness)
    {
        if (string.IsNullOrWhiteSpace(marker.MarkerPath))
        {
            return;
        }

        // Missing sizes default to three times the line thickness, so a 2-unit line gives a 6 by 6
        // marker.
        float width = Math.Max(0, (float)(marker.MarkerWidth ?? thickness * 3));
        float height = Math.Max(0, (float)(marker.MarkerHeight ?? thickness * 3));
        if (width <= 0 || height <= 0)
        {
            return;
        }

        SKRect placement = ResolveMarkerBounds(bounds, marker.Edge, marker.MarkerPlacement, width, height);
        SKPath? source = SkiaRenderCache.GetPath(marker.MarkerPath);
        // A path that can't be obtained or has no area is skipped, which also avoids dividing by
        // zero when scaling.
        if (source == null || source.Bounds.IsEmpty || source.Bounds.Width <= 0 || source.Bounds.Height <= 0)
        {
            return;
        }

        SKRect pathBounds = source.Bounds;
        // Each axis is scaled on its own, so the path is stretched to fill the placement box
        // exactly, and the translation moves the path's top-left corner to the box's top-left.
        float scaleX = placement.Width / pathBounds.Width;
        float scaleY = placement.Height / pathBounds.Height;
        float translateX = placement.Left - pathBounds.Left * scaleX;
        float translateY = placement.Top - pathBounds.Top * scaleY;
        using SKPath path = new(source);
        path.Transform(SKMatrix.CreateScaleTranslation(scaleX, scaleY, translateX, translateY));
        canvas.DrawPath(path, SkiaRenderCache.GetFillPaint(color));
    }

    private static SKRect ResolveMarkerBounds(
        SKRect bounds,
        ZoneMarkerEdge edge,
        ZoneMarkerPlacement placement,
        float width,
        float height)
    {
        // On Top or Bottom the placement slides the box horizontally, and on Left or Right the box
        // is pinned to that side; the vertical position works the other way round, so the box
        // always sits against the marker's edge.
        float left = edge is ZoneMarkerEdge.Top or ZoneMarkerEdge.Bottom
            ? ResolveOrigin(bounds.Left, bounds.Right, width, placement)
            : edge == ZoneMarkerEdge.Right ? bounds.Right - width : bounds.Left;
        float top = edge is ZoneMarkerEdge.Left or ZoneMarkerEdge.Right
            ? ResolveOrigin(bounds.Top, bounds.Bottom, height, placement)
            : edge == ZoneMarkerEdge.Bottom ? bounds.Bottom - height : bounds.Top;
        return new SKRect(left, top, left + width, top + height);
    }

    /// <summary>
    /// With a range from 0 to 100 and a 6-wide box, Center gives 47 and End gives 94; any other
    /// placement starts at the beginning of the range.
    /// </summary>
    private static float ResolveOrigin(float start, float end, float size, ZoneMarkerPlacement placement) => placement switch
    {
        ZoneMarkerPlacement.Center => start + (end - start - size) / 2f,
        ZoneMarkerPlacement.End => end - size,
        _ => start
    };

    private static (ArgbColor Color, bool Visible) ResolveState(
        ZoneMarkerDefinition marker,
        PropertyBag? bag,
        PropertyRegistry? registry,
        TelemetryData? frame,
        DashboardTheme? theme)
    {
        // A colour token, when present, takes priority over the fixed colour and resolves against
        // the default theme when no theme is given.
        ArgbColor color = !string.IsNullOrEmpty(marker.ColorToken)
            ? DashboardThemeColorTokens.Resolve(theme ?? DashboardTheme.Default, marker.ColorToken)
            : marker.Color;
        // Rules run only when a registry exists; a rule result's accent colour and visibility
        // override the base values, and a marker is visible by default.
        ComponentStyleOverrides? state = registry == null
            ? null
            : ConditionalRuleEngine.Evaluate(marker.Rules, bag, registry, frame, theme);
        return (state?.AccentColor ?? color, state?.IsVisible ?? true);
    }
}
