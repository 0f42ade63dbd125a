using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Fonts;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Renders a text readout: optional authored surface, then the value (and unit) sized by FillCell
/// or ShrinkToFit, or drawn from SVG glyphs when an SVG font is selected.
/// </summary>
public sealed class TextComponentRenderer : IComponentRenderer
{
    /// <summary>
    /// Fraction of the cell height/width occupied by the text in FillCell mode.
    /// Gives a small vertical breathing-room margin while keeping digits readable.
    /// </summary>
    private const float FillCellMarginFactor = 0.96f;

    /// <summary>
    /// Horizontal spacing between SVG font glyphs, expressed as a multiple of the
    /// glyph-viewbox-to-pixel scale factor.
    /// </summary>
    private const float SvgGlyphSpacingFactor = 2f;

    // ----- Reference-size fill-cell sizing constants -----
    // Single source of truth for FillCell/ShrinkToWidth sizing.

    /// <summary>Font size at which text is measured to derive its exact pixel metrics.</summary>
    private const float ReferenceFontSize = 100f;

    /// <summary>Font size of an appended unit relative to the value font size.</summary>
    private const float UnitSizeFactor = 0.55f;

    /// <summary>Horizontal gap between a value and its appended unit, relative to the value font size.</summary>
    private const float UnitGapFactor = 0.15f;

    /// <summary>Minimum font size ShrinkToWidth will descend to before giving up.</summary>
    private const float MinimumFontSize = 6f;

    /// <summary>Maximum font size FillCell will grow to for single-character / very-narrow text.</summary>
    private const float MaximumFontSize = 500f;

    public void Render(
        SKCanvas canvas, SKRect bounds,
        in ResolvedComponentStyle style, PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        string text = ctx.ResolvedText;

        // The surface is painted before the empty-text check, so a cell with no value still shows
        // its authored background and border.
        if (ctx.HasAuthoredSurfaceStyle) {
            // The authored background and stroke use the surface bounds.
            if (ctx.HasAuthoredBackgroundSurface) {
                ComponentStylePainter.DrawBackground(canvas, ctx.SurfaceBounds, in style, style.Background);
            }

            ComponentStylePainter.DrawBorder(canvas, ctx.SurfaceBounds, in style, style.Border);
        }

        if (string.IsNullOrEmpty(text))
            return;

        // SVG mode skips the unit and TTF sizing entirely; with no SvgFontId it falls back to
        // normal TTF drawing.
        if (style.FontRenderMode == FontRenderMode.SvgGlyph && style.SvgFontId is not null) {
            RenderSvgText(canvas, bounds, text, in style);
            return;
        }

        // A unit is drawn only when requested and non-empty; the same null/non-null unitText feeds
        // sizing so measured and drawn widths match.
        bool showUnit = style.ShowUnit && !string.IsNullOrEmpty(ctx.ResolvedUnit);
        string? unitText = showUnit ? ctx.ResolvedUnit : null;

        float fontSize;
        if (style.FontSizeMode == FontSizeMode.FillCell)
        {
            // FillCell: largest font that lets the whole run + the optional unit fit
            // inside the cell. ShowUnit is honoured exactly as in ShrinkToFit.
            fontSize = ComputeFillCellFontSize(text, unitText, bounds, in style);
        }
        else
        {
            // ShrinkToFit: only reduce, never enlarge.
            fontSize = ShrinkToWidth(text, unitText, bounds, in style);
        }

        // An explicit TextColor wins; default (all-zero) means unset, so fall back to Label for
        // labels, else Foreground.
        SKColor fg = style.TextColor != default
            ? style.TextColor
            : style.IsLabel ? style.Label : style.Foreground;

        var font = SkiaRenderCache.GetSizedFont(style.FontFamily, fontSize, style.FontWeight);
        var paint = SkiaPaintPool.Rent();
        paint.Color = fg;
        // Opacity only reduces alpha, e.g. alpha 200 at 0.5 gives 100; values of 1 or more leave
        // the colour unchanged.
        if (style.Opacity < 1.0f)
            paint.Color = paint.Color.WithAlpha((byte)(paint.Color.Alpha * style.Opacity));

        if (showUnit)
        {
            RenderTextWithUnit(canvas, bounds, text, ctx.ResolvedUnit!, font, paint, in style, fontSize);
            return;
        }

        RenderText(canvas, bounds, text, font, paint, in style, fontSize);
    }

    /// <summary>
    /// Every input that changes the drawn pixels must be hashed here; adding a style field to
    /// Render without adding it here leaves stale cached output.
    /// </summary>
    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(ctx.ResolvedText);
        hash.Add(ctx.ResolvedUnit);
        hash.Add(style.FontSize);
        hash.Add(style.FontSizeMode);
        hash.Add(style.FontFamily);
        hash.Add(style.FontWeight);
        hash.Add(style.IsLabel);
        hash.Add(style.ShowUnit);
        hash.Add(style.Foreground);
        hash.Add(style.TextColor);
        hash.Add(style.Accent);
        hash.Add(style.Label);
        hash.Add(style.Background);
        hash.Add(style.Border);
        hash.Add(style.BorderThickness);
        hash.Add(style.CornerRadius);
        hash.Add(style.BackgroundGradientStart);
        hash.Add(style.BackgroundGradientEnd);
        hash.Add(style.BackgroundGradientAngle);
        hash.Add(style.BorderGradientStart);
        hash.Add(style.BorderGradientEnd);
        hash.Add(style.BorderGradientAngle);
        hash.Add(style.HAlign);
        hash.Add(style.VAlign);
        hash.Add(style.TabularNums);
        hash.Add(style.Opacity);
        hash.Add(style.FontRenderMode);
        hash.Add(style.SvgFontId);
        // Include bounds and the authored-surface state so the hash changes when
        // the cell moves, resizes or its surface styling changes.
        hash.Add(ctx.Bounds);
        hash.Add(ctx.SurfaceBounds);
        hash.Add(ctx.HasAuthoredSurfaceStyle);
        hash.Add(ctx.HasAuthoredBackgroundSurface);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Enables SVG font rendering. When set, indicators with FontRenderMode = SvgFont
    /// draw text from SVG glyph outlines instead of TTF fonts. The registry caches
    /// loaded fonts by family ID; when null, SVG-font text is not drawn.
    /// </summary>
    public static SvgFontRegistry? SvgFontRegistry { get; set; } = new();

    private static void RenderText(
        SKCanvas canvas, SKRect bounds, string text,
        SKFont font, SKPaint paint, in ResolvedComponentStyle style, float fontSize)
    {
        // Ascent is negative in Skia, so Descent - Ascent is the full line height and Top - Ascent
        // puts the ascender at the cell top.
        var fontMetrics = font.Metrics;
        float textHeight = fontMetrics.Descent - fontMetrics.Ascent;
        float textBaseY;
        switch (style.VAlign)
        {
            case VerticalContentAlignment.Top:
                textBaseY = bounds.Top - fontMetrics.Ascent;
                break;
            case VerticalContentAlignment.Bottom:
                textBaseY = bounds.Bottom - fontMetrics.Descent;
                break;
            default:
                // Centres the ascent-to-descent box: baseline = MidY + height/2 - descent.
                textBaseY = bounds.MidY + textHeight / 2 - fontMetrics.Descent;
                break;
        }

        // Tabular digits: when enabled and the text contains digits, equalise digit widths
        if (style.TabularNums && ContainsDigit(text))
        {
            // Measured per font size, so the slot width scales with the chosen font rather than
            // being fixed.
            float digitWidth = GetTabularDigitWidth(font);
            float totalTextWidth = MeasureTabularWidth(text, font, digitWidth);

            float xTab;
            switch (style.HAlign)
            {
                case HorizontalContentAlignment.Left:
                    xTab = bounds.Left; break;
                case HorizontalContentAlignment.Right:
                    xTab = bounds.Right - totalTextWidth; break;
                default:
                    xTab = bounds.MidX - totalTextWidth / 2; break;
            }

            DrawTabularGlyphs(canvas, text, xTab, textBaseY, font, paint, digitWidth);
            return;
        }

        // Non-tabular text is aligned by its measured advance width, not its ink bounds.
        float textWidth = font.MeasureText(text);
        float x;
        switch (style.HAlign)
        {
            case HorizontalContentAlignment.Left:
                x = bounds.Left; break;
            case HorizontalContentAlignment.Right:
                x = bounds.Right - textWidth; break;
            default:
                x = bounds.MidX - textWidth / 2; break;
        }

        canvas.DrawText(text, x, textBaseY, SKTextAlign.Left, font, paint);
    }

    private static void RenderTextWithUnit(
        SKCanvas canvas, SKRect bounds, string text, string unitText,
        SKFont valueFont, SKPaint valuePaint, in ResolvedComponentStyle style,
        float valueFontSize)
    {
        // Unit font scaled via the shared constant relative to value font size.
        float unitFontSize = valueFontSize * UnitSizeFactor;
        // The unit is always regular weight, whatever the value's weight; MeasureReferenceWidth
        // uses the same so sizing agrees.
        var unitFont = SkiaRenderCache.GetSizedFont(style.FontFamily, unitFontSize, bold: false);

        // Value and unit on one baseline: value, small gap, unit.
        float unitGap = valueFontSize * UnitGapFactor;

        bool tabular = style.TabularNums && ContainsDigit(text);
        float digitWidth = tabular ? GetTabularDigitWidth(valueFont) : 0f;
        float valueWidth = tabular
            ? MeasureTabularWidth(text, valueFont, digitWidth)
            : valueFont.MeasureText(text);
        float unitWidth = unitFont.MeasureText(unitText!);
        float totalWidth = valueWidth + unitGap + unitWidth;

        // ---- Value font vertical metrics (shared baseline) ----
        var valueMetrics = valueFont.Metrics;
        float valueTextHeight = valueMetrics.Descent - valueMetrics.Ascent;
        float baseY;
        switch (style.VAlign)
        {
            case VerticalContentAlignment.Top:
                baseY = bounds.Top - valueMetrics.Ascent;
                break;
            case VerticalContentAlignment.Bottom:
                baseY = bounds.Bottom - valueMetrics.Descent;
                break;
            default:
                // The unit shares the value's baseline, so its vertical position follows the
                // larger value font, not its own metrics.
                baseY = bounds.MidY + valueTextHeight / 2 - valueMetrics.Descent;
                break;
        }

        // ---- Horizontal placement (value and unit aligned as one run) ----
        float totalX;
        switch (style.HAlign)
        {
            case HorizontalContentAlignment.Left:
                totalX = bounds.Left; break;
            case HorizontalContentAlignment.Right:
                totalX = bounds.Right - totalWidth; break;
            default:
                totalX = bounds.MidX - totalWidth / 2; break;
        }

        // Value width here uses the same tabular or plain measurement as sizing, so the two agree.
        if (tabular)
            DrawTabularGlyphs(canvas, text, totalX, baseY, valueFont, valuePaint, digitWidth);
        else
            canvas.DrawText(text, totalX, baseY, SKTextAlign.Left, valueFont, valuePaint);

        // Unit uses the Label colour.
        var unitPaint = SkiaPaintPool.Rent();
        // The unit ignores TextColor and always uses Label, faded by the same opacity rule as the
        // value.
        unitPaint.Color = style.Label;
        if (style.Opacity < 1.0f)
            unitPaint.Color = unitPaint.Color.WithAlpha((byte)(unitPaint.Color.Alpha * style.Opacity));
        canvas.DrawText(
            unitText!,
            totalX + valueWidth + unitGap,
            baseY,
            SKTextAlign.Left,
            unitFont,
            unitPaint);
    }

    /// <summary>
    /// FillCell model: scale the font so the whole run — including the optional unit —
    /// fits the cell.
    ///
    /// The text is measured once at <see cref="ReferenceFontSize"/> to get its pixel
    /// width/height (using the same normal or tabular width methodology DrawText uses),
    /// then the font size is solved that makes those reference dimensions fill the cell.
    /// <see cref="MaximumFontSize"/> keeps very-narrow or single-character text from
    /// scaling without bound.
    /// </summary>
    private static float ComputeFillCellFontSize(
        string text,
        string? unitText,
        SKRect bounds,
        in ResolvedComponentStyle style)
    {
        // Measuring once at 100 px and scaling linearly assumes width and height grow in
        // proportion to font size.
        var refFont = SkiaRenderCache.GetSizedFont(style.FontFamily, ReferenceFontSize, style.FontWeight);

        float refWidth = MeasureReferenceWidth(text, unitText, in style, refFont);

        var refMetrics = refFont.Metrics;
        float refHeight = refMetrics.Descent - refMetrics.Ascent;

        // Empty or zero-metric measurement falls back to the authored size instead of dividing by
        // zero.
        if (refWidth <= 0f || refHeight <= 0f)
            return style.FontSize;

        float availW = bounds.Width * FillCellMarginFactor;
        float availH = bounds.Height * FillCellMarginFactor;

        float scaleX = availW / refWidth;
        float scaleY = availH / refHeight;
        // The tighter axis wins, e.g. 200x50 cell and 300x120 reference text: scaleX 0.64, scaleY
        // 0.4, size 40.
        float scale = Math.Min(scaleX, scaleY);

        // The clamp may exceed the cell for tiny cells, since 6 px is kept even when the fitted
        // size is smaller.
        return Math.Clamp(ReferenceFontSize * scale, MinimumFontSize, MaximumFontSize);
    }

    /// <summary>
    /// ShrinkToFit model: shrink the font so the run fits the cell width, but never
    /// grow — returns the authored <see cref="ResolvedComponentStyle.FontSize"/> when
    /// the text already fits. Uses the same reference-size measurement as
    /// <see cref="ComputeFillCellFontSize"/>.
    /// </summary>
    private static float ShrinkToWidth(
        string text,
        string? unitText,
        SKRect bounds,
        in ResolvedComponentStyle style)
    {
        var refFont = SkiaRenderCache.GetSizedFont(style.FontFamily, ReferenceFontSize, style.FontWeight);

        float refWidth = MeasureReferenceWidth(text, unitText, in style, refFont);
        if (refWidth <= 0f || bounds.Width <= 0f)
            return style.FontSize;

        // Width only; height is not checked in ShrinkToFit. E.g. width 150, reference width 300
        // gives 50.
        float fittedSize = ReferenceFontSize * bounds.Width / refWidth;
        if (fittedSize >= style.FontSize)
            return style.FontSize; // already fits; shrink-only, never grow

        // Floors at 6 px, unless the authored size is already below 6, in which case that smaller
        // size is the floor.
        return Math.Max(fittedSize, Math.Min(style.FontSize, MinimumFontSize));
    }

    /// <summary>
    /// The exact reference-size pixel width of the value, the unit (when shown, at its
    /// own shared <see cref="UnitSizeFactor"/> size and <see cref="UnitGapFactor"/> gap),
    /// using the identical tabular/normal width methodology <see cref="RenderText"/> and
    /// <see cref="RenderTextWithUnit"/> actually draw with — so FillCell/ShrinkToWidth
    /// sizing and rendering can never disagree.
    /// </summary>
    private static float MeasureReferenceWidth(
        string text,
        string? unitText,
        in ResolvedComponentStyle style,
        SKFont refFont)
    {
        float valueWidth = style.TabularNums && ContainsDigit(text)
            ? MeasureTabularWidth(text, refFont, GetTabularDigitWidth(refFont))
            : refFont.MeasureText(text);

        if (string.IsNullOrEmpty(unitText))
            return valueWidth;

        var unitRef = SkiaRenderCache.GetSizedFont(
            style.FontFamily,
            ReferenceFontSize * UnitSizeFactor,
            bold: false);

        // The gap scales with the value's reference size, matching valueFontSize * UnitGapFactor
        // when drawing.
        return valueWidth + (ReferenceFontSize * UnitGapFactor) + unitRef.MeasureText(unitText!);
    }

    // ----- Tabular-digits rendering -----

    /// <summary>True when the string contains at least one ASCII digit.</summary>
    private static bool ContainsDigit(string text)
    {
        // Only ASCII 0-9 count; other numeral scripts keep proportional layout.
        foreach (var ch in text)
            if (ch is >= '0' and <= '9')
                return true;
        return false;
    }

    /// <summary>Width of the widest digit '0'–'9' for the given font.</summary>
    private static float GetTabularDigitWidth(SKFont font)
    {
        float maxW = 0f;
        for (char c = '0'; c <= '9'; c++)
        {
            var w = font.MeasureText(c.ToString());
            if (w > maxW) maxW = w;
        }
        return maxW;
    }

    /// <summary>
    /// Total width for the string in tabular mode: every digit occupies
    /// <paramref name="digitWidth"/> while non-digits keep their natural width.
    /// </summary>
    private static float MeasureTabularWidth(string text, SKFont font, float digitWidth)
    {
        float total = 0f;
        foreach (var ch in text)
        {
            if (ch is >= '0' and <= '9')
            {
                total += digitWidth;
                continue;
            }

            // Single-char span measures each non-digit alone, so kerning between neighbours is not
            // included; drawing advances the same way.
            ReadOnlySpan<char> span = stackalloc char[] { ch };
            total += font.MeasureText(span);
        }
        return total;
    }

    /// <summary>
    /// Draws text char-by-char. Digits are centered in a uniform-width slot;
    /// non-digit characters keep their natural proportional positioning.
    /// </summary>
    private static void DrawTabularGlyphs(
        SKCanvas canvas,
        string text,
        float startX,
        float baselineY,
        SKFont font,
        SKPaint paint,
        float digitWidth)
    {
        float currentX = startX;
        Span<char> single = stackalloc char[1];
        foreach (var ch in text)
        {
            single[0] = ch;
            ReadOnlySpan<char> span = single;
            var str = ch.ToString();

            if (ch is >= '0' and <= '9')
            {
                float digitVisualWidth = font.MeasureText(span);
                // A narrower digit is centred in its slot, e.g. slot 60, digit 50 gives a 5 px
                // offset on each side.
                float centeringOffset = (digitWidth - digitVisualWidth) / 2f;
                canvas.DrawText(str, currentX + centeringOffset, baselineY, SKTextAlign.Left, font, paint);
                currentX += digitWidth;
            }
            else
            {
                canvas.DrawText(str, currentX, baselineY, SKTextAlign.Left, font, paint);
                currentX += font.MeasureText(span);
            }
        }
    }

    // ----- SVG font rendering -----

    /// <summary>
    /// Draws text using SVG path vector glyphs from the registry.
    /// Handles FillCell scaling, alignment, and glyph spacing.
    /// </summary>
    private static void RenderSvgText(
        SKCanvas canvas, SKRect bounds, string text,
        in ResolvedComponentStyle style)
    {
        // A null registry or unknown ID draws nothing; IDs are never null here because of the
        // earlier check.
        var font = SvgFontRegistry?.GetFont(style.SvgFontId ?? "");
        if (font is null) return;

        SKColor fg = style.TextColor != default
            ? style.TextColor
            : style.IsLabel ? style.Label : style.Foreground;

        var paint = SkiaPaintPool.Rent();
        paint.Color = fg;
        paint.IsAntialias = true;
        paint.Style = SKPaintStyle.Fill;
        if (style.Opacity < 1.0f)
            paint.Color = paint.Color.WithAlpha((byte)(paint.Color.Alpha * style.Opacity));

        // Compute scale: use FillCell mode to size glyphs to the cell height.
        float fontSize = style.FontSizeMode == FontSizeMode.FillCell
            ? bounds.Height * FillCellMarginFactor
            : style.FontSize;

        // Glyph outlines are scaled so the font's baseline height matches the font
        // size, one scale factor for every character.
        float scale = fontSize / (float)font.Baseline;

        // Measure total width for FillCell fit.
        float spacing = scale * SvgGlyphSpacingFactor;
        float totalDrawWidth = 0f;
        foreach (char c in text)
        {
            // Glyph lookup is upper-case only, so lower-case input reuses upper-case outlines;
            // characters with no glyph take no space.
            string g = c.ToString().ToUpperInvariant();
            if (font.Glyphs.TryGetValue(g, out var glyph))
                totalDrawWidth += (float)(glyph.Width * scale) + spacing;
        }
        // Removes the gap added after the last found glyph, so n glyphs have n-1 gaps.
        if (totalDrawWidth > 0 && text.Length > 0) totalDrawWidth -= spacing; // no trailing gap

        // FillCell: shrink the whole scaled run uniformly if it still overflows the
        // cell's width (long SVG text).
        if (style.FontSizeMode == FontSizeMode.FillCell && totalDrawWidth > 0f)
        {
            float availW = bounds.Width * FillCellMarginFactor;
            if (totalDrawWidth > availW)
            {
                // Scaling glyphs, spacing and box height together keeps proportions, so the run
                // exactly fills availW.
                float fit = availW / totalDrawWidth;
                scale *= fit;
                fontSize *= fit;
                spacing *= fit;
                totalDrawWidth = availW;
            }
        }

        // Horizontal alignment
        float startX;
        switch (style.HAlign)
        {
            case HorizontalContentAlignment.Left:
                startX = bounds.Left;
                break;
            case HorizontalContentAlignment.Right:
                startX = bounds.Right - totalDrawWidth;
                break;
            default: // Center
                startX = bounds.MidX - totalDrawWidth / 2f;
                break;
        }

        // Vertical alignment of a box one font size tall.
        float glyphTop;
        switch (style.VAlign)
        {
            case VerticalContentAlignment.Top:
                glyphTop = bounds.Top;
                break;
            case VerticalContentAlignment.Bottom:
                glyphTop = bounds.Bottom - fontSize;
                break;
            default: // Center
                glyphTop = bounds.MidY - fontSize / 2f;
                break;
        }

        // Draw each character: translate so the glyph's left/top origin sits at the
        // pen position, scale the outline, then advance by the scaled glyph width.
        float x = startX;
        foreach (char c in text)
        {
            string g = c.ToString().ToUpperInvariant();
            if (!font.Glyphs.TryGetValue(g, out var glyph)) continue;

            var path = glyph.GetCachedPath();
            if (path is null) continue;

            canvas.Save();
            // Subtracts the glyph's own left/top origin so each outline starts at the pen and the
            // box top.
            canvas.Translate(x - (float)glyph.Left * scale, glyphTop - (float)glyph.Top * scale);
            canvas.Scale(scale);
            canvas.DrawPath(path, paint);
            canvas.Restore();

            x += (float)(glyph.Width * scale) + spacing;
        }
    }
}
