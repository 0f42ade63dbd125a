using System;
using System.Linq;
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using Tag = HarfBuzzSharp.Tag;

namespace SimOs.Core.Display.IdleScreens;

/// <summary>
/// Shapes and draws idle screen text.
///
/// Each line is shaped with HarfBuzz, so ligatures and kerning apply, and drawn as a
/// positioned glyph run. Lines are placed by their advance width rather than by their ink
/// bounds, so the alignment edge sits on the layer's box boundary.
/// </summary>
public static class IdleScreenTextLayout
{
    // Discretionary ligatures, where the font provides them.
    private static readonly Feature[] DiscretionaryLigatures = [new(Tag.Parse("dlig"))];

    private static SKFont CreateFont(IdleScreenText text, float displayHeight)
    {
        var typeface = IdleScreenFonts.GetTypeface(text.FontFamily, text.Weight);
        // Size is a fraction of display height, e.g. 0.1 on a 480-high screen gives 48; negatives
        // clamp to 0.
        return new SKFont(
            typeface,
            (float)System.Math.Max(0, text.Size * displayHeight),
            1,
            0)
        {
            Edging = SKFontEdging.Antialias,
            Hinting = SKFontHinting.None,
            Subpixel = true,
            LinearMetrics = true,
            // Synthetic weight when the typeface loaded for bold is lighter than semibold.
            Embolden = text.Weight == IdleScreenFontWeight.Bold && typeface.FontStyle.Weight < 600,
        };
    }

    private static string[] SplitLines(string content) =>
        (content ?? string.Empty).ReplaceLineEndings("\n").Split('\n');

    /// <summary>Ink width of the widest line and the line spacing of all lines.</summary>
    public static SKSize Measure(IdleScreenText text, float displayHeight)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var font = CreateFont(text, displayHeight);
        var lines = SplitLines(text.Content);
        // Width is the widest ink extent while height counts every line, including empty ones, at
        // font spacing.
        return new(lines.Max(line => ShapeLine(font, line).Ink.Width), lines.Length * font.Spacing);
    }

    /// <summary>Draws a text layer, one line below the other, aligned horizontally within the layer.</summary>
    public static void Draw(SKCanvas canvas, IdleScreenLayer layer, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(layer);
        var text = layer.Text;
        if (text == null || string.IsNullOrWhiteSpace(text.Content) || width <= 0 || height <= 0)
        {
            return;
        }

        using var font = CreateFont(text, height);
        // A zero or negative size means nothing can be drawn, so the layer is skipped.
        if (font.Size <= 0)
        {
            return;
        }

        var alignmentX = text.Alignment switch
        {
            IdleScreenTextAlignment.Center => 0.5f,
            IdleScreenTextAlignment.Right => 1f,
            _ => 0f,
        };
        // The anchor is the layer's left edge, centre or right edge in pixels; e.g. X 0.1, Width
        // 0.8, centred on a 400-wide screen gives 200.
        var layerX = (float)((layer.X + layer.Width * alignmentX) * width);
        // Ascent is negative in Skia, so subtracting it moves the baseline down by the ascent from
        // the layer's top.
        var y = (float)(layer.Y * height) - font.Metrics.Ascent; // layer.Y is the top of the first line
        // An unparsable or null colour falls back to white.
        var color = SKColor.TryParse(text.Color, out var parsed) ? parsed : SKColors.White;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = color.WithAlpha((byte)System.Math.Round(System.Math.Clamp(layer.Opacity, 0, 1) * 255)),
        };
        foreach (var line in SplitLines(text.Content))
        {
            var shaped = ShapeLine(font, line);
            // Blank lines still advance y so later lines keep their place.
            if (shaped.Glyphs.Length == 0)
            {
                y += font.Spacing;
                continue;
            }

            using var builder = new SKTextBlobBuilder();
            builder.AddPositionedRun(shaped.Glyphs, font, shaped.Positions);
            using var blob = builder.Build();
            // Aligned by the whole advance, not the ink, so a first glyph's left bearing
            // does not shift the line off the box edge.
            canvas.DrawText(blob, layerX - shaped.Advance * alignmentX, y, paint);
            y += font.Spacing;
        }
    }

    /// <summary>The total number of glyphs after shaping every line of the text.</summary>
    internal static int ShapedGlyphCount(IdleScreenText text, float displayHeight)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var font = CreateFont(text, displayHeight);
        return SplitLines(text.Content).Sum(line => ShapeLine(font, line).Glyphs.Length);
    }

    private static ShapedLine ShapeLine(SKFont font, string line)
    {
        // An empty line shapes to nothing but still counts one line of spacing in Measure and
        // Draw.
        if (line.Length == 0)
        {
            return new ShapedLine([], [], 0, SKRect.Empty);
        }

        using var typefaceStream = font.Typeface.OpenStream(out var faceIndex);
        using var blob = typefaceStream.ToHarfBuzzBlob();
        using var face = new Face(blob, faceIndex);
        using var hbFont = new HarfBuzzSharp.Font(face);
        // Guards the divisions below against a face reporting zero units per em.
        var unitsPerEm = System.Math.Max(1, face.UnitsPerEm);
        hbFont.SetScale(unitsPerEm, unitsPerEm);
        using var buffer = new HarfBuzzSharp.Buffer();
        buffer.AddUtf16(line);
        buffer.GuessSegmentProperties();
        hbFont.Shape(buffer, DiscretionaryLigatures);

        // HarfBuzz was scaled to one unit per font unit, so this converts to pixels; e.g. size 48
        // with 1000 units per em gives 0.048, and an advance of 600 becomes 28.8.
        var factor = font.Size / unitsPerEm;
        var infos = buffer.GlyphInfos;
        var positions = buffer.GlyphPositions;
        var glyphs = new ushort[infos.Length];
        var points = new SKPoint[infos.Length];
        var cursor = 0f;
        var bounds = SKRect.Empty;
        var any = false;
        for (var i = 0; i < infos.Length; i++)
        {
            // After shaping, Codepoint holds the glyph index, not the character.
            glyphs[i] = (ushort)infos[i].Codepoint;
            // HarfBuzz offsets grow upwards while Skia's y grows downwards, hence the negated
            // YOffset.
            points[i] = new(cursor + positions[i].XOffset * factor, -positions[i].YOffset * factor);
            cursor += positions[i].XAdvance * factor;
            // GetGlyphPath yields no outline for glyphs such as a space; those add no ink.
            using var path = font.GetGlyphPath(glyphs[i]);
            if (path == null || path.IsEmpty)
            {
                continue;
            }
            var glyphBounds = path.TightBounds;
            glyphBounds.Offset(points[i]);
            // The first inked glyph seeds the bounds, so an all-space line keeps SKRect.Empty as
            // its ink.
            bounds = any ? SKRect.Union(bounds, glyphBounds) : glyphBounds;
            any = true;
        }

        return new(glyphs, points, cursor, bounds);
    }
}

internal readonly record struct ShapedLine(ushort[] Glyphs, SKPoint[] Positions, float Advance, SKRect Ink);
