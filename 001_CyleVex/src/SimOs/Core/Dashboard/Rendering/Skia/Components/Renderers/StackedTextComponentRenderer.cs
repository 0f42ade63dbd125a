/*
 * Draws text split on newline characters as a block of lines with a fixed line height. VAlign
 * places the whole block vertically, and HAlign places each line horizontally on its own. The
 * color is the label color for labels and the foreground color otherwise; the hash covers the
 * text, the font, the alignment settings and the colors.
 */
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Draws multi-line text with per-alignment positioning.
/// </summary>
public sealed class StackedTextComponentRenderer : IComponentRenderer
{
    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var text = ctx.ResolvedText;
        // Null or empty text draws nothing.
        if (string.IsNullOrEmpty(text))
            return;

        // Only '\n' splits lines: "a\n\nb" gives three lines, and the empty middle line still
        // takes up a full line height.
        var lines = text.Split('\n');
        var font = SkiaRenderCache.GetSizedFont(style.FontFamily, style.FontSize, style.FontWeight);
        var metrics = font.Metrics;
        // Ascent is negative, so with ascent -12, descent 4 and leading 2 each line takes 18 px
        // and three lines make a 54 px block.
        var lineHeight = metrics.Descent - metrics.Ascent + metrics.Leading;

        // Calculate total block height
        var blockH = lineHeight * lines.Length;

        // Vertical start based on alignment
        float startY;
        switch (style.VAlign)
        {
            case VerticalContentAlignment.Top:
                // Subtracting the negative ascent moves the first baseline down by the ascent, so
                // the top of the first line meets the top of the bounds.
                startY = bounds.Top - metrics.Ascent;
                break;
            case VerticalContentAlignment.Bottom:
                startY = bounds.Bottom - blockH - metrics.Ascent;
                break;
            default:
                // Center, and any other value, centres the block: with a 54 px block and ascent
                // -12, the first baseline falls at MidY - 27 + 12.
                startY = (bounds.MidY - blockH / 2f) - metrics.Ascent;
                break;
        }

        var color = style.IsLabel ? style.Label : style.Foreground;
        var paint = SkiaPaintPool.Rent();
        paint.Color = color;

        for (var i = 0; i < lines.Length; i++)
        {
            var lineY = startY + i * lineHeight;
            var lineWidth = font.MeasureText(lines[i]);

            float x;
            switch (style.HAlign)
            {
                case HorizontalContentAlignment.Left:
                    x = bounds.Left;
                    break;
                case HorizontalContentAlignment.Right:
                    // Right alignment uses each line's own measured width, so lines of different
                    // lengths all end at the right edge.
                    x = bounds.Right - lineWidth;
                    break;
                default:
                    x = bounds.MidX - lineWidth / 2f;
                    break;
            }

            canvas.DrawText(lines[i], x, lineY, SKTextAlign.Left, font, paint);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(ctx.ResolvedText);
        hash.Add(style.FontFamily);
        hash.Add(style.FontSize);
        hash.Add(style.FontWeight);
        hash.Add(style.IsLabel);
        hash.Add(style.Foreground);
        hash.Add(style.Accent);
        hash.Add(style.Label);
        hash.Add(style.HAlign);
        hash.Add(style.VAlign);
        return hash.ToHashCode();
    }
}
