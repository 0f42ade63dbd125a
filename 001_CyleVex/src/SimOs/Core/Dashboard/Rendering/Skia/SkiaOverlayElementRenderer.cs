/*
 * Draws a single overlay element into its layout cell, dispatching on the element type to one of
 * six sub-renderers. Each sub-renderer first shrinks the cell by the element's margins. It then
 * resolves its data bindings through OverlayDataResolver against the current overlay state. Each
 * colour or size comes from the element's own style overrides, falling back to the
 * ResolvedOverlayStyle and then to fixed defaults. Fill and stroke paints are taken from
 * SkiaRenderCache and are not disposed here. Fonts and text paints are created per call and
 * disposed through `using`.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Led.Gradient;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Renders individual overlay elements (text, bars, icons, separators, buttons, sliders)
/// using SkiaSharp within a given layout cell rectangle.
/// </summary>
[Obsolete("Overlay rendering now uses ComponentTreeWalker via OverlayDefinition.Components. This renderer will be removed in a future release.")]
public static class SkiaOverlayElementRenderer
{
    /// <summary>
    /// Dispatches to the appropriate sub-renderer based on <see cref="OverlayElementType"/>.
    /// </summary>
    public static void Render(
        SKCanvas canvas,
        OverlayElementDefinition element,
        SKRect bounds,
        IOverlayState state,
        ResolvedOverlayStyle style)
    {
        // Element types with no case here fall through the switch, and nothing is drawn for them.
        switch (element.Type)
        {
            case OverlayElementType.Text:
                RenderText(canvas, element, bounds, state, style);
                break;
            case OverlayElementType.Bar:
                RenderBar(canvas, element, bounds, state, style);
                break;
            case OverlayElementType.Icon:
                RenderIcon(canvas, element, bounds, style);
                break;
            case OverlayElementType.Separator:
                RenderSeparator(canvas, element, bounds, style);
                break;
            case OverlayElementType.Button:
                RenderButton(canvas, element, bounds, style);
                break;
            case OverlayElementType.Slider:
                RenderSlider(canvas, element, bounds, state, style);
                break;
        }
    }

    // ── Text ────────────────────────────────────────────────────────

    private static void RenderText(
        SKCanvas canvas,
        OverlayElementDefinition element,
        SKRect bounds,
        IOverlayState state,
        ResolvedOverlayStyle style)
    {
        // Text comes from the first source that is present: FormatTemplate, then DataBinding
        // formatted with FormatString, then StaticText.
        string? text;
        if (!string.IsNullOrEmpty(element.FormatTemplate))
        {
            text = OverlayDataResolver.ResolveFormatTemplate(state, element.FormatTemplate);
        }
        else if (!string.IsNullOrEmpty(element.DataBinding))
        {
            text = OverlayDataResolver.ResolveString(state, element.DataBinding, element.FormatString);
        }
        else
        {
            text = element.StaticText;
        }

        // A null or empty result draws nothing, for example when a binding resolves to no value.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var ov = element.StyleOverrides;
        // The weight defaults to 400. A weight of 700 or more changes the default colour to the
        // accent colour, so 700 draws in AccentColor and 400 draws in LabelColor, unless
        // ForegroundColor is overridden.
        var fontWeight = ov?.FontWeight ?? 400;
        var defaultFg = fontWeight >= 700 ? style.AccentColor : style.LabelColor;
        var fg = ResolveColor(ov?.ForegroundColor, defaultFg);
        var fontSize = (float)(ov?.FontSize ?? style.LabelFontSize);
        var fontFamily = style.FontFamily;
        var rect = ApplyElementMargins(bounds, ov);
        var hAlign = ov?.HorizontalAlignment ?? HorizontalContentAlignment.Left;

        using var cachedFont = SkiaRenderCache.CreateFont(fontFamily, fontSize, fontWeight);
        using var paint = new SKPaint
        {
            Color = fg,
            IsAntialias = true
        };
        cachedFont.MeasureText(text, out var textBounds, paint);
        var fm = cachedFont.Metrics;

        // Subtracting textBounds.Left accounts for glyph bounds that do not start at the origin,
        // so centred and right-aligned text sits visually flush. Left alignment uses rect.Left as
        // is.
        var x = hAlign switch
        {
            HorizontalContentAlignment.Center => rect.MidX - textBounds.Width / 2f - textBounds.Left,
            HorizontalContentAlignment.Right => rect.Right - textBounds.Width - textBounds.Left,
            _ => rect.Left
        };

        var vAlign = ov?.VerticalAlignment ?? VerticalContentAlignment.Middle;
        // y is the text baseline, and Skia's Ascent is negative. For Middle with Ascent -12 and
        // Descent 4, the baseline is MidY + 4, which centres the glyph box between the ascent and
        // descent lines.
        float y = vAlign switch
        {
            VerticalContentAlignment.Top => rect.Top - fm.Ascent,
            VerticalContentAlignment.Bottom => rect.Bottom - fm.Descent,
            _ => rect.MidY - (fm.Ascent + fm.Descent) / 2f
        };

        canvas.DrawText(text, x, y, cachedFont, paint);
    }

    // ── Bar ─────────────────────────────────────────────────────────

    private static void RenderBar(
        SKCanvas canvas,
        OverlayElementDefinition element,
        SKRect bounds,
        IOverlayState state,
        ResolvedOverlayStyle style)
    {
        var ov = element.StyleOverrides;

        var minValue = OverlayDataResolver.ResolveDouble(state, element.MinBinding);
        var maxValue = OverlayDataResolver.ResolveDouble(state, element.MaxBinding);
        var currentValue = OverlayDataResolver.ResolveDouble(state, element.ValueBinding);

        // The bar is skipped only when all three bindings are absent. If any one is present, the
        // missing ones default to min 0, max 100 and value 0.
        if (!currentValue.HasValue && !minValue.HasValue && !maxValue.HasValue)
        {
            return;
        }

        var min = minValue ?? 0;
        var max = maxValue ?? 100;
        var value = currentValue ?? 0;

        var rect = ApplyElementMargins(bounds, ov);
        // The bar height defaults to the smaller of the cell height and 20. The bar is centred
        // vertically in the cell and spans the full cell width.
        var barH = (float)(ov?.BarHeight ?? Math.Min(rect.Height, 20f));
        var barY = rect.MidY - barH / 2f;
        var barRect = new SKRect(rect.Left, barY, rect.Right, barY + barH);
        var barR = (float)(ov?.BarCornerRadius ?? 4f);

        var bgColor = ResolveColor(ov?.BarBackgroundColor, style.BarBackgroundColor);
        var fillColor = ResolveColor(ov?.BarFillColor, style.BarFillColor);

        // The background track is always drawn full width, and the fill is drawn over it.
        DashRenderKit.DrawRoundedRect(canvas, barRect, barR, SkiaRenderCache.GetFillPaint(bgColor));

        var range = max - min;
        // A range of zero or less skips the fill, which avoids dividing by zero or by a negative
        // number. With min 0, max 200 and value 50 the fraction is 0.25, so a quarter of the width
        // is filled. A value of 250 clamps to 1, and a value of -10 clamps to 0, so nothing is
        // filled.
        if (range > 0)
        {
            var fraction = Math.Clamp((value - min) / range, 0, 1);
            if (fraction > 0)
            {
                var fillW = barRect.Width * (float)fraction;
                var fillRect = new SKRect(barRect.Left, barRect.Top, barRect.Left + fillW, barRect.Bottom);
                DashRenderKit.DrawRoundedRect(canvas, fillRect, barR, SkiaRenderCache.GetFillPaint(fillColor));
            }
        }

        // The marker uses the same range and clamping as the fill. It is a vertical line that
        // extends 4 units above and below the bar.
        var marker = OverlayDataResolver.ResolveDouble(state, element.MarkerBinding);
        if (marker.HasValue && range > 0)
        {
            var markerFrac = Math.Clamp((marker.Value - min) / range, 0, 1);
            var markerX = barRect.Left + barRect.Width * (float)markerFrac;
            var markerColor = ResolveColor(ov?.MarkerColor, SKColors.White);
            var markerThickness = (float)(ov?.MarkerThickness ?? 2.0);

            var markerPaint = SkiaRenderCache.GetStrokePaint(markerColor, markerThickness);
            canvas.DrawLine(markerX, barRect.Top - 4, markerX, barRect.Bottom + 4, markerPaint);

            if (element.ShowMarkerLabel)
            {
                // The label uses FormatString, or "0.0" when none is set, in the invariant
                // culture, so 3.14159 prints as "3.1". The label is centred on the marker. Its
                // glyph tops sit at barRect.Bottom + 4, because subtracting the negative Ascent
                // moves the baseline down.
                var fmtStr = element.FormatString ?? "0.0";
                var markerLabel = marker.Value.ToString(fmtStr, System.Globalization.CultureInfo.InvariantCulture);
                var labelW = DashRenderKit.MeasureTextWidth(markerLabel, style.FontFamily, fontSize: 9f);
                using var mFont = SkiaRenderCache.CreateFont(style.FontFamily, 9f);
                using var mPaint = new SKPaint { Color = markerColor, IsAntialias = true };
                var mm = mFont.Metrics;
                canvas.DrawText(markerLabel, markerX - labelW / 2f, barRect.Bottom + 4 - mm.Ascent, mFont, mPaint);
            }
        }
    }

    // ── Icon ────────────────────────────────────────────────────────

    private static void RenderIcon(
        SKCanvas canvas,
        OverlayElementDefinition element,
        SKRect bounds,
        ResolvedOverlayStyle style)
    {
        var pathData = element.IconPath;
        if (string.IsNullOrEmpty(pathData))
        {
            return;
        }

        var ov = element.StyleOverrides;
        var rect = ApplyElementMargins(bounds, ov);
        var color = ResolveColor(ov?.ForegroundColor, style.AccentColor);
        // The icon size defaults to the smaller side of the margin-adjusted cell.
        var iconSize = (float)(ov?.IconSize ?? Math.Min(rect.Width, rect.Height));

        // A path that cannot be obtained, or one with zero width or height, draws nothing. This
        // also keeps the scale division below from dividing by zero.
        var path = SkiaRenderCache.GetPath(pathData);
        if (path is null)
        {
            return;
        }

        var bb = path.Bounds;
        if (bb.IsEmpty || bb.Width == 0 || bb.Height == 0)
        {
            return;
        }

        // One uniform scale fits the longer side of the path into iconSize. For path bounds of
        // 24×12 and an iconSize of 48, scaleX is 2 and scaleY is 4, so the scale is 2. The path is
        // drawn at 48×24, centred in the cell. Subtracting bb.Left and bb.Top times the scale
        // cancels any offset of the path from its origin.
        var scaleX = iconSize / bb.Width;
        var scaleY = iconSize / bb.Height;
        var scale = Math.Min(scaleX, scaleY);
        var scaledW = bb.Width * scale;
        var scaledH = bb.Height * scale;
        var translateX = rect.MidX - scaledW / 2f - bb.Left * scale;
        var translateY = rect.MidY - scaledH / 2f - bb.Top * scale;

        // Save and Restore keep the translate and scale from affecting later drawing on the same
        // canvas.
        canvas.Save();
        canvas.Translate(translateX, translateY);
        canvas.Scale(scale);
        canvas.DrawPath(path, SkiaRenderCache.GetFillPaint(color));
        canvas.Restore();
    }

    // ── Separator ───────────────────────────────────────────────────

    private static void RenderSeparator(
        SKCanvas canvas,
        OverlayElementDefinition element,
        SKRect bounds,
        ResolvedOverlayStyle style)
    {
        var ov = element.StyleOverrides;
        var thickness = (float)(ov?.Thickness ?? 1.0);
        var color = ResolveColor(ov?.ForegroundColor, style.AccentColor);
        var paint = SkiaRenderCache.GetStrokePaint(color, thickness);

        // Separators ignore margins. The line runs through the centre of the whole cell, from edge
        // to edge.
        if (element.IsVertical)
        {
            var cx = bounds.MidX;
            canvas.DrawLine(cx, bounds.Top, cx, bounds.Bottom, paint);
        }
        else
        {
            var cy = bounds.MidY;
            canvas.DrawLine(bounds.Left, cy, bounds.Right, cy, paint);
        }
    }

    // ── Button ──────────────────────────────────────────────────────

    private static void RenderButton(
        SKCanvas canvas,
        OverlayElementDefinition element,
        SKRect bounds,
        ResolvedOverlayStyle style)
    {
        var ov = element.StyleOverrides;
        var rect = ApplyElementMargins(bounds, ov);
        var cornerR = (float)(ov?.ButtonCornerRadius ?? 4.0);

        var borderColor = ResolveColor(ov?.ButtonBorderColor, style.AccentColor);
        var bgColor = ResolveColor(ov?.BackgroundColor, style.BarBackgroundColor);
        // The fill is drawn before the 1-unit border, so the border stays visible on top.
        DashRenderKit.DrawRoundedRect(canvas, rect, cornerR, SkiaRenderCache.GetFillPaint(bgColor));
        DashRenderKit.DrawRoundedRect(canvas, rect, cornerR, SkiaRenderCache.GetStrokePaint(borderColor, 1f));

        // ButtonLabel takes priority over StaticText. The label is drawn bold and centred both
        // ways, with no data binding.
        var label = element.ButtonLabel ?? element.StaticText;
        if (!string.IsNullOrEmpty(label))
        {
            var fg = ResolveColor(ov?.ForegroundColor, style.ForegroundColor);
            var fontSize = (float)(ov?.FontSize ?? style.BaseFontSize);
            using var btnFont = SkiaRenderCache.CreateFont(style.FontFamily, fontSize, bold: true);
            using var paint = new SKPaint { Color = fg, IsAntialias = true };
            btnFont.MeasureText(label, out var textBounds, paint);
            var fm = btnFont.Metrics;
            var x = rect.MidX - textBounds.Width / 2f - textBounds.Left;
            var y = rect.MidY - (fm.Ascent + fm.Descent) / 2f;
            canvas.DrawText(label, x, y, btnFont, paint);
        }
    }

    // ── Slider ──────────────────────────────────────────────────────

    private static void RenderSlider(
        SKCanvas canvas,
        OverlayElementDefinition element,
        SKRect bounds,
        IOverlayState state,
        ResolvedOverlayStyle style)
    {
        var ov = element.StyleOverrides;
        var rect = ApplyElementMargins(bounds, ov);

        var min = OverlayDataResolver.ResolveDouble(state, element.MinBinding) ?? 0;
        var max = OverlayDataResolver.ResolveDouble(state, element.MaxBinding) ?? 100;
        var value = OverlayDataResolver.ResolveDouble(state, element.ValueBinding) ?? 0;

        var trackColor = ResolveColor(ov?.BarBackgroundColor, style.BarBackgroundColor);
        var fillColor = ResolveColor(ov?.BarFillColor, style.BarFillColor);
        var thumbColor = ResolveColor(ov?.SliderThumbColor, style.AccentColor);
        var thumbSize = (float)(ov?.SliderThumbSize ?? 16.0);

        var range = max - min;
        // The fraction is 0 when the range is zero or less, which puts the thumb at the start of
        // the track.
        var fraction = range > 0 ? (float)Math.Clamp((value - min) / range, 0, 1) : 0f;

        if (element.IsSliderVertical)
        {
            var trackW = 6f;
            var trackX = rect.MidX - trackW / 2f;
            // The track is inset by half the thumb size at each end, so the thumb circle stays
            // inside the cell at both extremes. In vertical mode a fraction of 0 places the thumb
            // at the bottom, and no fill is drawn.
            var track = new SKRect(trackX, rect.Top + thumbSize / 2f, trackX + trackW, rect.Bottom - thumbSize / 2f);
            DashRenderKit.DrawRoundedRect(canvas, track, 3f, SkiaRenderCache.GetFillPaint(trackColor));
            var thumbY = track.Bottom - track.Height * fraction;
            canvas.DrawCircle(rect.MidX, thumbY, thumbSize / 2f, SkiaRenderCache.GetFillPaint(thumbColor));
        }
        else
        {
            var trackH = 6f;
            var trackY = rect.MidY - trackH / 2f;
            var track = new SKRect(rect.Left + thumbSize / 2f, trackY, rect.Right - thumbSize / 2f, trackY + trackH);
            DashRenderKit.DrawRoundedRect(canvas, track, 3f, SkiaRenderCache.GetFillPaint(trackColor));
            // fillW is an absolute x coordinate, not a width. With track.Left 8, a track width of
            // 100 and a fraction of 0.3, fillW is 38, and the thumb centre is drawn there too.
            var fillW = track.Left + track.Width * fraction;
            if (fillW > track.Left)
            {
                var fillRect = new SKRect(track.Left, track.Top, fillW, track.Bottom);
                DashRenderKit.DrawRoundedRect(canvas, fillRect, 3f, SkiaRenderCache.GetFillPaint(fillColor));
            }
            canvas.DrawCircle(fillW, rect.MidY, thumbSize / 2f, SkiaRenderCache.GetFillPaint(thumbColor));
        }
    }

    // ── Helpers ─────────────────────────────────────────────────────

    private static SKColor ResolveColor(ArgbColor? elementOverride, SKColor fallback)
    {
        // A missing element override returns the style's already-converted colour unchanged.
        if (!elementOverride.HasValue)
        {
            return fallback;
        }

        return elementOverride.Value.ToSkColor();
    }

    /// <summary>
    /// Each side uses its own margin, then Padding, then 0. Math.Max stops the rectangle from
    /// inverting when the margins exceed its size. For a cell from 0 to 10 wide with left and right
    /// margins of 8, Right becomes max(8, 2) = 8, giving zero width at Left 8.
    /// </summary>
    private static SKRect ApplyElementMargins(SKRect bounds, OverlayElementStyleOverrides? ov)
    {
        if (ov is null)
        {
            return bounds;
        }

        var top = (float)(ov.MarginTop ?? ov.Padding ?? 0);
        var bottom = (float)(ov.MarginBottom ?? ov.Padding ?? 0);
        var left = (float)(ov.MarginLeft ?? ov.Padding ?? 0);
        var right = (float)(ov.MarginRight ?? ov.Padding ?? 0);

        // When all four margins are zero, the original bounds are returned without building a new
        // rectangle.
        if (top == 0f && bottom == 0f && left == 0f && right == 0f)
        {
            return bounds;
        }

        return new SKRect(
            bounds.Left + left,
            bounds.Top + top,
            Math.Max(bounds.Left + left, bounds.Right - right),
            Math.Max(bounds.Top + top, bounds.Bottom - bottom));
    }
}
