/*
 * Draws a component's glow and then its drop shadow as blurred silhouettes, caching each
 * silhouette image on the render node. For each effect it computes a color, an optional shape path
 * and a hash of the shape inputs. When the node has no image or the hash differs, it rasterizes a
 * padded offscreen image and stores it on the node with its hash and padding. The cached image is
 * then drawn shifted back by that padding, with opacity applied through paint alpha. A null effect
 * calls the node's clear method and draws nothing.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

internal static class ComponentEffectRenderer
{
    public static void DrawEffects(
        SKCanvas canvas,
        ComponentRenderNode node,
        ComponentDefinition component,
        in ResolvedComponentStyle style,
        SKRect bounds)
    {
        // Glow is drawn first, so where the two overlap the shadow lands on top of the glow.
        DrawGlow(canvas, node, component, style.Glow, style, bounds);
        DrawShadow(canvas, node, component, style.Shadow, style, bounds);
    }

    private static void DrawGlow(
        SKCanvas canvas,
        ComponentRenderNode node,
        ComponentDefinition component,
        ComponentGlow? glow,
        in ResolvedComponentStyle style,
        SKRect bounds)
    {
        if (glow is null)
        {
            node.ClearGlow();
            return;
        }

        var color = ParseColor(glow.Color, SKColors.White);
        var pathData = GetPathData(component, style);
        // Position, offset and opacity are not hashed, so moving the component or fading it reuses
        // the cached image; all three are applied only when drawing.
        var hash = ComputeHash(bounds, style, color, glow.BlurRadius, pathData);
        if (node.CachedGlowImage is null || node.CachedGlowHash != hash)
        {
            var padding = ComputePadding(glow.BlurRadius);
            node.SetGlowImage(Rasterize(bounds, style, color, glow.BlurRadius, padding, pathData), hash, padding);
        }

        // Glow has no offset, and its effective opacity is the glow's own opacity times the
        // component's.
        DrawCachedImage(
            canvas,
            node.CachedGlowImage!,
            bounds,
            node.CachedGlowPadding,
            0,
            0,
            glow.Opacity * style.Opacity);
    }

    private static void DrawShadow(
        SKCanvas canvas,
        ComponentRenderNode node,
        ComponentDefinition component,
        ComponentShadow? shadow,
        in ResolvedComponentStyle style,
        SKRect bounds)
    {
        if (shadow is null)
        {
            node.ClearShadow();
            return;
        }

        var color = ParseColor(shadow.Color, SKColors.Black);
        var pathData = GetPathData(component, style);
        var hash = ComputeHash(bounds, style, color, shadow.BlurRadius, pathData);
        if (node.CachedShadowImage is null || node.CachedShadowHash != hash)
        {
            var padding = ComputePadding(shadow.BlurRadius);
            node.SetShadowImage(Rasterize(bounds, style, color, shadow.BlurRadius, padding, pathData), hash, padding);
        }

        DrawCachedImage(
            canvas,
            node.CachedShadowImage!,
            bounds,
            node.CachedShadowPadding,
            shadow.OffsetX,
            shadow.OffsetY,
            shadow.Opacity * style.Opacity);
    }

    private static SKImage Rasterize(
        SKRect bounds,
        in ResolvedComponentStyle style,
        SKColor color,
        double blurRadius,
        float padding,
        string? pathData)
    {
        // The surface grows by the padding on every side. For example, bounds of 100x40 with blur
        // 4 give padding 12 and a 124x64 surface. Max(1, ...) keeps zero-size bounds from asking
        // for an empty surface.
        var width = Math.Max(1, (int)MathF.Ceiling(bounds.Width + padding * 2));
        var height = Math.Max(1, (int)MathF.Ceiling(bounds.Height + padding * 2));
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("Unable to allocate a component effect surface.");

        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // The blur sigma equals blurRadius; a zero or negative radius sets no filter and draws a
        // hard edge.
        using var filter = blurRadius > 0
            ? SKImageFilter.CreateBlur((float)blurRadius, (float)blurRadius)
            : null;
        using var paint = new SKPaint { Color = color, IsAntialias = true, ImageFilter = filter };
        // The shape is inset by the padding so the blur falloff stays inside the surface; in the
        // example above it spans (12,12) to (112,52).
        var drawBounds = new SKRect(padding, padding, padding + bounds.Width, padding + bounds.Height);
        if (ShapeComponentRenderer.TryCreatePath(pathData, drawBounds, out var path))
        {
            using (path)
            {
                canvas.DrawPath(path, paint);
            }
        }
        else
        {
            // This rounded rectangle is used when there is no path data or TryCreatePath fails on
            // it.
            DashRenderKit.DrawRoundedRect(
                canvas,
                drawBounds,
                style.CornerRadiusTopLeft,
                style.CornerRadiusTopRight,
                style.CornerRadiusBottomRight,
                style.CornerRadiusBottomLeft,
                paint);
        }
        return surface.Snapshot();
    }

    private static void DrawCachedImage(
        SKCanvas canvas,
        SKImage image,
        SKRect bounds,
        float padding,
        double offsetX,
        double offsetY,
        double opacity)
    {
        // Opacity is clamped to 0..1 and truncated. For example, 0.5 times 0.8 gives 0.4 * 255 =
        // 102. Fully transparent draws are skipped.
        var alpha = (byte)Math.Clamp(opacity * 255, 0, 255);
        if (alpha == 0)
        {
            return;
        }

        using var paint = new SKPaint { Color = SKColors.White.WithAlpha(alpha) };
        // Subtracting the padding lines the shape up with bounds before the offset shifts it.
        canvas.DrawImage(
            image,
            bounds.Left - padding + (float)offsetX,
            bounds.Top - padding + (float)offsetY,
            SKSamplingOptions.Default,
            paint);
    }

    private static int ComputeHash(
        SKRect bounds,
        in ResolvedComponentStyle style,
        SKColor color,
        double blurRadius,
        string? pathData)
    {
        var hash = new HashCode();
        hash.Add(bounds.Width);
        hash.Add(bounds.Height);
        hash.Add(style.CornerRadiusTopLeft);
        hash.Add(style.CornerRadiusTopRight);
        hash.Add(style.CornerRadiusBottomRight);
        hash.Add(style.CornerRadiusBottomLeft);
        hash.Add(color);
        hash.Add(blurRadius);
        hash.Add(pathData);
        return hash.ToHashCode();
    }

    private static string? GetPathData(ComponentDefinition component, in ResolvedComponentStyle style)
    {
        // Only Shape components yield a path, and a style override wins over the component's own
        // icon path.
        return component.Type == ComponentType.Shape
            ? style.IconPathOverride ?? component.IconPath
            : null;
    }

    private static float ComputePadding(double blurRadius)
    {
        // Padding is three times the blur radius, rounded up: blur 2.5 gives 8, and negative radii
        // give 0.
        return MathF.Ceiling(Math.Max(0, (float)blurRadius) * 3);
    }

    private static SKColor ParseColor(string? color, SKColor fallback)
    {
        // Alpha is forced to 255, so transparency comes only from opacity; a null or unparsable
        // string uses the fallback.
        return (color is not null && SKColor.TryParse(color, out var parsed)
            ? parsed
            : fallback).WithAlpha(255);
    }
}
