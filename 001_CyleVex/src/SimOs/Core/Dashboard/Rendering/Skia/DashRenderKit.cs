using System;
using System.Collections.Concurrent;
using System.Linq;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Drawing utilities for Skia-based dashboard rendering.
/// </summary>
public sealed class DashRenderKit
{
    // Cache of measured digit widths keyed by (fontFamily, rasterizedSize, bold) for
    // the tabular-nums path. Invalidated when theme/font changes too; we key on the actual
    // font dimensions so callers using different themes don't stomp one another.
    private static readonly ConcurrentDictionary<(string FontFamily, float Size, bool Bold), float>
        TabularDigitWidthCache = new();
    /// <summary>
    /// Draw text centered within bounds.
    /// </summary>
    public static void DrawCenteredText(SKCanvas canvas, string text, SKRect bounds, float fontSize,
        DashboardTheme theme, SKColor? colorOverride = null, bool isLabel = false,
        bool tabularNums = false)
    {
        var color = colorOverride ?? (isLabel ? theme.LabelColor : theme.ForegroundColor).ToSkColor();
        var fontFamily = isLabel ? theme.SecondaryFontFamily : theme.PrimaryFontFamily;
        var bold = !isLabel;

        var font = SkiaRenderCache.GetSizedFont(fontFamily, fontSize, bold);
        var paint = SkiaPaintPool.Rent();
        paint.Color = color;

        // Text without any digit has nothing to hold fixed, so it takes the natural measured path.
        if (tabularNums && ContainsDigit(text))
        {
            DrawTabularCentered(canvas, text, bounds, font, paint, fontFamily, fontSize, bold);
            return;
        }

        // Measured bounds are relative to the drawing origin, so subtracting Left and Top puts the
        // ink box itself in the centre, not the advance box.
        font.MeasureText(text, out var measured, paint);
        var x = bounds.MidX - (measured.Width / 2) - measured.Left;
        // This centres the actual glyph ink vertically, so text with no descenders sits
        // differently from text that has them.
        var y = bounds.MidY - (measured.Height / 2) - measured.Top;

        canvas.DrawText(text, x, y, SKTextAlign.Left, font, paint);
    }

    /// <summary>
    /// Draw text at position with optional alignment.
    /// </summary>
    public static void DrawText(SKCanvas canvas, string text, float x, float y, float fontSize,
        DashboardTheme theme, SKColor? colorOverride = null, bool isLabel = false,
        SKTextAlign alignment = SKTextAlign.Left, bool tabularNums = false)
    {
        var color = colorOverride ?? (isLabel ? theme.LabelColor : theme.ForegroundColor).ToSkColor();
        var fontFamily = isLabel ? theme.SecondaryFontFamily : theme.PrimaryFontFamily;
        var bold = !isLabel;

        var font = SkiaRenderCache.GetSizedFont(fontFamily, fontSize, bold);
        var paint = SkiaPaintPool.Rent();
        paint.Color = color;

        // Skia text position is baseline, but dashboard-sim uses top-left.
        // Adjust y by ascent to convert from top-left to baseline.
        var metrics = font.Metrics;
        // Ascent is negative in Skia metrics, so subtracting it moves the baseline down below the
        // requested top edge.
        var adjustedY = y - metrics.Ascent;

        if (tabularNums && ContainsDigit(text))
        {
            // The width comes from the cache keyed on the rounded size but is measured with this
            // font, so two sizes in the same half-pixel bucket share the first size's width.
            var digitW = GetTabularDigitWidth(font, fontFamily, fontSize, bold);
            var totalW = MeasureTabularWidth(text, font, digitW);
            var startX = alignment switch
            {
                SKTextAlign.Center => x - totalW / 2f,
                SKTextAlign.Right => x - totalW,
                _ => x
            };
            DrawTabularGlyphs(canvas, text, startX, adjustedY, font, paint, digitW);
            return;
        }

        // Adjust x based on alignment (Skia draws from baseline-left)
        var adjustedX = alignment switch
        {
            SKTextAlign.Center => x - font.MeasureText(text) / 2,
            SKTextAlign.Right => x - font.MeasureText(text),
            _ => x
        };
        canvas.DrawText(text, adjustedX, adjustedY, SKTextAlign.Left, font, paint);
    }

    /// <summary>
    /// Measure text width at a given size. Used for auto-fitting.
    /// By default, measures without tabular-nums (natural font advance widths).
    /// Set <paramref name="tabularNums"/> to true if the target rendering path
    /// uses tabular digits so that auto-fit target matches runtime measurement.
    /// </summary>
    public static float MeasureTextWidth(string text, string fontFamily, float fontSize, bool bold = true, bool tabularNums = false)
    {
        var font = SkiaRenderCache.GetSizedFont(fontFamily, fontSize, bold);
        if (tabularNums && ContainsDigit(text))
        {
            var digitW = GetTabularDigitWidth(font, fontFamily, fontSize, bold);
            return MeasureTabularWidth(text, font, digitW);
        }
        return font.MeasureText(text);
    }

    // ── Primitive Shapes ─────────────────────────────────────────────────

    /// <summary>
    /// Draw a rectangle with optional rounded corners.
    /// </summary>
    public static void DrawRoundedRect(SKCanvas canvas, SKRect bounds, float cornerRadius, SKPaint paint)
    {
        if (cornerRadius > 0)
        {
            canvas.DrawRoundRect(bounds, cornerRadius, cornerRadius, paint);
        }
        else
        {
            canvas.DrawRect(bounds, paint);
        }
    }

    /// <summary>
    /// Draw a rounded rectangle with per-corner radii.
    /// </summary>
    public static void DrawRoundedRect(SKCanvas canvas, SKRect bounds, float topLeft, float topRight, float bottomRight, float bottomLeft, SKPaint paint)
    {
        // When all four radii are equal, the simple overload can draw it, which skips building and
        // disposing a path.
        if (topLeft == topRight && topRight == bottomRight && bottomRight == bottomLeft)
        {
            DrawRoundedRect(canvas, bounds, topLeft, paint);
            return;
        }

        var pathBuilder = new SKPathBuilder();
        var roundRect = new SKRoundRect();
        roundRect.SetRectRadii(bounds, [
            new SKPoint(topLeft, topLeft),
            new SKPoint(topRight, topRight),
            new SKPoint(bottomRight, bottomRight),
            new SKPoint(bottomLeft, bottomLeft)
        ]);
        pathBuilder.AddRoundRect(roundRect);
        using var path = pathBuilder.Detach();
        canvas.DrawPath(path, paint);
    }

    // ── Pod Background ───────────────────────────────────────────────────

    /// <summary>
    /// Draw a pod background with theme defaults and optional overrides.
    /// </summary>
    public static SKRect DrawPodBackground(SKCanvas canvas, SKRect bounds,
        DashboardTheme theme, PodStyleOverrides? overrides = null)
    {
        var bgColor = overrides?.BackgroundColor ?? theme.PodBackgroundColor;
        // The corner radius is shared by the fill, the border and the header bar, so all three
        // curves match.
        var cornerRadius = (float)(overrides?.CornerRadius ?? theme.PodCornerRadius);

        // Both gradient ends must be set; with only one set, the solid background colour is used.
        if (overrides?.BackgroundGradientStart != null && overrides?.BackgroundGradientEnd != null)
        {
            using var shader = CreateLinearGradient(bounds,
                overrides.BackgroundGradientStart.Value.ToSkColor(),
                overrides.BackgroundGradientEnd.Value.ToSkColor(),
                (float)overrides.BackgroundGradientAngle);
            using var paint = new SKPaint { Shader = shader, IsAntialias = true };
            DrawRoundedRect(canvas, bounds, cornerRadius, paint);
        }
        else
        {
            var paint = SkiaRenderCache.GetFillPaint(bgColor.ToSkColor());
            DrawRoundedRect(canvas, bounds, cornerRadius, paint);
        }

        var borderThickness = (float)(overrides?.BorderThickness ?? theme.PodBorderThickness);
        if (borderThickness > 0)
        {
            var borderColor = overrides?.BorderColor ?? theme.PodBorderColor;
            if (overrides?.BorderGradientStart != null && overrides?.BorderGradientEnd != null)
            {
                using var shader = CreateLinearGradient(bounds,
                    overrides.BorderGradientStart.Value.ToSkColor(),
                    overrides.BorderGradientEnd.Value.ToSkColor(),
                    (float)overrides.BorderGradientAngle);
                using var borderPaint = new SKPaint
                {
                    Shader = shader,
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = borderThickness
                };
                DrawRoundedRect(canvas, bounds, cornerRadius, borderPaint);
            }
            else
            {
                var borderPaint = SkiaRenderCache.GetStrokePaint(borderColor.ToSkColor(), borderThickness);
                DrawRoundedRect(canvas, bounds, cornerRadius, borderPaint);
            }
        }

        if (overrides?.ShowHeaderBar == true)
        {
            // The default header is a quarter of the pod height, capped at 24. A 60-high pod gets
            // a 15 header; a 200-high pod gets 24.
            var headerHeight = (float)(overrides?.HeaderHeight ?? Math.Min(bounds.Height * 0.25, 24));
            var headerRect = new SKRect(bounds.Left, bounds.Top, bounds.Right, bounds.Top + headerHeight);
            var headerColor = overrides?.HeaderBackgroundColor ?? theme.AccentColor;
            var headerPaint = SkiaRenderCache.GetFillPaint(headerColor.ToSkColor());
            // Only the top corners are rounded, so the header sits flush inside the pod's rounded
            // top edge.
            DrawRoundedRect(canvas, headerRect, cornerRadius, cornerRadius, 0, 0, headerPaint);
            // Padding is not applied when a header bar is shown; the content area starts directly
            // under the header.
            return new SKRect(bounds.Left, bounds.Top + headerHeight, bounds.Right, bounds.Bottom);
        }

        return ApplyPadding(bounds, overrides, theme);
    }

    // ── Bars and Gauges ──────────────────────────────────────────────────

    /// <summary>
    /// Draw a horizontal progress bar.
    /// </summary>
    public static void DrawHorizontalBar(SKCanvas canvas, SKRect bounds, float fillPercent, SKColor fillColor, float cornerRadius = 0)
    {
        var trackPaint = SkiaRenderCache.GetFillPaint(new SKColor(40, 40, 40));
        DrawRoundedRect(canvas, bounds, cornerRadius, trackPaint);

        // The fill fraction is clamped to 0..1, so out-of-range values draw an empty or full bar
        // and never spill past the track.
        var fillWidth = bounds.Width * Math.Clamp(fillPercent, 0, 1);
        if (fillWidth > 0)
        {
            var fillPaint = SkiaRenderCache.GetFillPaint(fillColor);

            if (cornerRadius > 0)
            {
                // Clipping to the rounded track keeps the fill's square right edge while its left
                // corners follow the track's curve.
                canvas.Save();
                canvas.ClipRoundRect(new SKRoundRect(bounds, cornerRadius), SKClipOperation.Intersect, true);
                canvas.DrawRect(new SKRect(bounds.Left, bounds.Top, bounds.Left + fillWidth, bounds.Bottom), fillPaint);
                canvas.Restore();
            }
            else
            {
                canvas.DrawRect(new SKRect(bounds.Left, bounds.Top, bounds.Left + fillWidth, bounds.Bottom), fillPaint);
            }
        }
    }

    /// <summary>
    /// Draw a vertical progress bar (fills from bottom).
    /// </summary>
    public static void DrawVerticalBar(SKCanvas canvas, SKRect bounds, float fillPercent, SKColor fillColor, float cornerRadius = 0)
    {
        var trackPaint = SkiaRenderCache.GetFillPaint(new SKColor(40, 40, 40));
        DrawRoundedRect(canvas, bounds, cornerRadius, trackPaint);

        var fillHeight = bounds.Height * Math.Clamp(fillPercent, 0, 1);
        if (fillHeight > 0)
        {
            var fillPaint = SkiaRenderCache.GetFillPaint(fillColor);
            var fillRect = new SKRect(bounds.Left, bounds.Bottom - fillHeight, bounds.Right, bounds.Bottom);

            // Here the fill itself is rounded rather than clipped, so a very short fill can show
            // rounded corners at its top edge.
            if (cornerRadius > 0)
                canvas.DrawRoundRect(fillRect, cornerRadius, cornerRadius, fillPaint);
            else
                canvas.DrawRect(fillRect, fillPaint);
        }
    }

    // ── Decorations ──────────────────────────────────────────────────────

    /// <summary>
    /// Draw a glow effect using image filters.
    /// </summary>
    public static void DrawGlow(SKCanvas canvas, SKRect bounds, SKColor glowColor, float glowRadius, float cornerRadius = 0)
    {
        using var blurFilter = SKImageFilter.CreateBlur(glowRadius, glowRadius);
        using var paint = new SKPaint
        {
            Color = glowColor,
            IsAntialias = true,
            ImageFilter = blurFilter
        };
        DrawRoundedRect(canvas, bounds, cornerRadius, paint);
    }

    /// <summary>
    /// Draw a drop shadow behind bounds.
    /// </summary>
    public static void DrawDropShadow(SKCanvas canvas, SKRect bounds, SKColor shadowColor, float offsetX, float offsetY, float blurRadius, float cornerRadius = 0)
    {
        using var shadowFilter = SKImageFilter.CreateDropShadow(offsetX, offsetY, blurRadius, blurRadius, shadowColor);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            ImageFilter = shadowFilter
        };
        // The shadow filter draws the rectangle as well as its offset shadow, so the paint's
        // default colour is painted too.
        DrawRoundedRect(canvas, bounds, cornerRadius, paint);
    }

    // ── Advanced Shading ─────────────────────────────────────────────────

    /// <summary>
    /// Create a linear gradient shader.
    /// </summary>
    public static SKShader CreateLinearGradient(SKRect bounds, SKColor startColor, SKColor endColor, float angleDegrees = 0)
    {
        var angleRad = angleDegrees * MathF.PI / 180;
        var cos = MathF.Cos(angleRad);
        var sin = MathF.Sin(angleRad);
        var centerX = bounds.MidX;
        var centerY = bounds.MidY;
        var halfWidth = bounds.Width / 2;
        var halfHeight = bounds.Height / 2;
        // The offsets scale by half the width and half the height separately. For 0° the gradient
        // runs from the left edge to the right edge; for 90° it runs from the top edge to the
        // bottom edge. Other angles follow the rectangle's aspect, not a true angle.
        var start = new SKPoint(centerX - cos * halfWidth, centerY - sin * halfHeight);
        var end = new SKPoint(centerX + cos * halfWidth, centerY + sin * halfHeight);

        return SKShader.CreateLinearGradient(start, end, [startColor, endColor], SKShaderTileMode.Clamp);
    }

    /// <summary>
    /// Create a radial gradient shader.
    /// </summary>
    public static SKShader CreateRadialGradient(SKPoint center, float radius, SKColor centerColor, SKColor edgeColor)
    {
        return SKShader.CreateRadialGradient(center, radius, [centerColor, edgeColor], SKShaderTileMode.Clamp);
    }

    // ── Gear Glyph Rendering ─────────────────────────────────────────────

    /// <summary>
    /// Try to draw a gear glyph from SVG path data.
    /// Returns false if the path is not available.
    /// </summary>
    public static bool TryDrawGearPath(SKCanvas canvas, SKRect bounds, string gearText, SKColor color, PodStyleOverrides? overrides, float fillRatio = 0.8f)
    {
        if (overrides?.GearPaths == null || !overrides.GearPaths.TryGetValue(gearText, out var svgPath))
        {
            return false;
        }

        var path = SkiaRenderCache.GetPath(svgPath);
        if (path == null)
        {
            return false;
        }

        var pathBounds = path.Bounds;
        // A zero width or height would make the scale below divide by zero, so such paths fall
        // back to the caller's text drawing.
        if (pathBounds.IsEmpty || pathBounds.Width == 0 || pathBounds.Height == 0)
        {
            return false;
        }

        var targetWidth = bounds.Width * fillRatio;
        var targetHeight = bounds.Height * fillRatio;
        var scaleX = targetWidth / pathBounds.Width;
        var scaleY = targetHeight / pathBounds.Height;
        // Taking the smaller of the two scales keeps the aspect ratio, so the path fits within
        // fillRatio of both dimensions.
        var scale = Math.Min(scaleX, scaleY);

        if (overrides != null)
        {
            if (overrides.FontSizeMultiplier.HasValue)
            {
                // The multiplier is applied after fitting, so a value above 1 can draw past the
                // bounds.
                scale *= (float)overrides.FontSizeMultiplier.Value;
            }
        }

        var scaledWidth = pathBounds.Width * scale;
        var scaledHeight = pathBounds.Height * scale;
        // Subtracting the path's own Left and Top, scaled, cancels any offset in the path data so
        // its box is centred in the bounds.
        var offsetX = bounds.MidX - scaledWidth / 2 - pathBounds.Left * scale;
        var offsetY = bounds.MidY - scaledHeight / 2 - pathBounds.Top * scale;

        canvas.Save();
        canvas.Translate(offsetX, offsetY);
        // Translate comes before Scale, so the offsets are in canvas units and the path
        // coordinates are scaled about the path's origin.
        canvas.Scale(scale);
        var paint = SkiaRenderCache.GetFillPaint(color);
        canvas.DrawPath(path, paint);
        canvas.Restore();
        return true;
    }

    /// <summary>
    /// Invalidate tabular-nums width cache. Call when the theme or font mapping
    /// changes so stale entries don't linger.
    /// </summary>
    public static void ClearTabularCache() => TabularDigitWidthCache.Clear();

    /// <summary>
    /// Number of cached tabular digit widths for the given font family, so headless
    /// tests can verify one measurement per bucket without spying on internal state.
    /// </summary>
    internal static int TabularCacheEntryCount(string fontFamily)
        => TabularDigitWidthCache.Keys.Count(key => key.FontFamily == fontFamily);

    private static float GetTabularDigitWidth(SKFont font, string fontFamily, float fontSize, bool bold)
    {
        // Quantize to half-pixel so cache stays bounded across trivial size jitter.
        var sizeKey = MathF.Round(fontSize * 2f) / 2f;
        return TabularDigitWidthCache.GetOrAdd((fontFamily, sizeKey, bold), _ =>
        {
            float widest = 0f;
            // The widest of the ten digits is used as the cell width, so every digit fits inside
            // its cell.
            for (char digit = '0'; digit <= '9'; digit++)
            {
                var w = font.MeasureText(new ReadOnlySpan<char>(in digit));
                if (w > widest) widest = w;
            }
            return widest;
        });
    }

    private static float MeasureTabularWidth(string text, SKFont font, float digitWidth)
    {
        float total = 0f;
        foreach (var ch in text)
        {
            total += ch is >= '0' and <= '9' ? digitWidth : font.MeasureText(new ReadOnlySpan<char>(in ch));
        }
        return total;
    }

    /// <summary>
    /// Center text by cell math: every digit gets an equal advance, so swapping digit values
    /// cannot reflow the centered block. Non-digit glyphs (letters, punctuation, degree, etc.)
    /// keep their natural advance.
    /// </summary>
    private static void DrawTabularCentered(SKCanvas canvas, string text, SKRect bounds, SKFont font,
        SKPaint paint, string fontFamily, float fontSize, bool bold)
    {
        var digitWidth = GetTabularDigitWidth(font, fontFamily, fontSize, bold);
        var totalWidth = MeasureTabularWidth(text, font, digitWidth);

        var metrics = font.Metrics;
        var lineHeight = metrics.Descent - metrics.Ascent;
        // This centres the full line box from ascent to descent, so the vertical position does not
        // change with which glyphs the text contains.
        var baselineY = bounds.MidY + (lineHeight / 2f) - metrics.Descent;
        // Centring uses the total cell width, so changing digit values never shifts where the text
        // starts.
        var startX = bounds.MidX - totalWidth / 2f;

        DrawTabularGlyphs(canvas, text, startX, baselineY, font, paint, digitWidth);
    }

    /// <summary>
    /// Advance the pen by the cached digit cell for ASCII '0'..'9' so widths stay
    /// fixed regardless of glyph widths. For digits we then center the actual glyph
    /// inside its cell - this keeps every digit aligned to the same baseline-y and
    /// prevents narrow digits (e.g. '1') from looking lower-left of wide ones.
    /// </summary>
    private static void DrawTabularGlyphs(SKCanvas canvas, string text, float startX, float baselineY,
        SKFont font, SKPaint paint, float digitWidth)
    {
        float penX = startX;
        Span<char> one = stackalloc char[1];
        foreach (var ch in text)
        {
            one[0] = ch;
            var char1 = (ReadOnlySpan<char>)one;
            var drawn = ch.ToString();
            if (ch is >= '0' and <= '9')
            {
                var glyphW = font.MeasureText(char1);
                // The inset is zero or more because digitWidth is the widest digit, so each glyph
                // sits in the middle of its cell.
                var inset = (digitWidth - glyphW) / 2f;
                canvas.DrawText(drawn, penX + inset, baselineY, SKTextAlign.Left, font, paint);
                penX += digitWidth;
            }
            else
            {
                var adv = font.MeasureText(char1);
                canvas.DrawText(drawn, penX, baselineY, SKTextAlign.Left, font, paint);
                // Each non-digit advances by its own width measured alone, so kerning between
                // characters is not applied.
                penX += adv;
            }
        }
    }

    private static bool ContainsDigit(string text)
    {
        foreach (var ch in text)
        {
            if (ch is >= '0' and <= '9') return true;
        }
        return false;
    }

    private static SKRect ApplyPadding(SKRect bounds, PodStyleOverrides? overrides, DashboardTheme theme)
    {
        var padding = (float)(overrides?.Padding ?? theme.PodPadding);
        var paddingTop = (float)(overrides?.PaddingTop ?? padding);
        var paddingBottom = (float)(overrides?.PaddingBottom ?? padding);
        var paddingLeft = (float)(overrides?.PaddingLeft ?? padding);
        var paddingRight = (float)(overrides?.PaddingRight ?? padding);

        // With all padding at zero, the same bounds are returned without building a new rectangle.
        if (paddingTop == 0 && paddingBottom == 0 && paddingLeft == 0 && paddingRight == 0)
        {
            return bounds;
        }

        return new SKRect(
            bounds.Left + paddingLeft,
            bounds.Top + paddingTop,
            Math.Max(bounds.Left + paddingLeft, bounds.Right - paddingRight),
            Math.Max(bounds.Top + paddingTop, bounds.Bottom - paddingBottom));
    }
}
