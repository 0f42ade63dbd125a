/*
 * Draws a gear-style value as a glyph on an LED matrix. Render reads the font's row and column
 * counts and resolves one integer from the effect's source property: a registry slot first, then
 * Telemetry.* reflection, then the gear. For each render group whose LED count equals rows × cols,
 * DecodeGear turns the value into one full glyph or two narrow digits. SetPixel writes every
 * pixel, using the generated or gradient color for set bits and black for clear ones. When an
 * authoring overlay is present, it decides the final color and whether each LED counts as touched.
 * Missing telemetry, or a value with no glyph, blanks the matrix instead.
 */
using System.Globalization;
using System.Reflection;
using SimOs.Core.Led.Fonts;
using SimOs.Core.Led.Gradient;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;
using WmColor = System.Windows.Media.Color;

namespace SimOs.Core.Led.Effects.Rendering;

/// <summary>
/// Realizes <see cref="MatrixGlyphEffect"/> into the buffer: resolves the source gear to glyph rows and writes
/// foreground (color or gradient) and blank background. Null telemetry or a value without a glyph blanks the matrix.
/// </summary>
[ServiceRegistration]
public sealed class MatrixGlyphRenderer
{
    public BlendInfo Render(
        MatrixGlyphEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        var rows = effect.Font.Rows;
        var cols = effect.Font.Cols;
        // Widen before multiplying so bogus font metadata can't overflow into a matrix-size match.
        var matrixSize64 = (long)rows * (long)cols;
        // Non-positive or oversized font dimensions write nothing, but Replace is still returned.
        if (rows <= 0 || cols <= 0 || matrixSize64 > int.MaxValue)
        {
            return BlendInfo.Replace;
        }
        var matrixSize = (int)matrixSize64;
        // The value is resolved once before the loop, so every matching group shows the same
        // value.
        var gear = ResolveIntProperty(effect.SourceProperty, ctx);

        // Gear only applies to a range whose logical count matches the matrix.
        foreach (var (_, _, start, end, _) in TargetResolver.ResolveRenderGroups(ctx))
        {
            // For example, a 5×7 font needs 35 LEDs. A group of 35 matches, and groups of any
            // other size are left untouched.
            if (end - start + 1 != matrixSize)
            {
                continue;
            }
            if (ctx.Telemetry.IsNull)
            {
                BlankMatrix(ctx, buffer, touched, start, matrixSize);
                continue;
            }

            var (twoDigit, hi, lo) = DecodeGear(gear);
            // DecodeGear returns an empty low digit for values outside -2..20, so such values
            // blank the matrix.
            if (string.IsNullOrEmpty(lo))
            {
                BlankMatrix(ctx, buffer, touched, start, matrixSize);
                continue;
            }

            // Two-digit values use the font's narrow glyphs; anything without a matching glyph blanks the matrix.
            if (twoDigit && hi != null
                && effect.Font.NarrowGlyphs != null
                && effect.Font.NarrowGlyphs.TryGetValue(hi, out var narrowHigh)
                && effect.Font.NarrowGlyphs.TryGetValue(lo, out var narrowLow))
            {
                RenderTwoDigitGlyph(effect, narrowHigh, narrowLow, ctx, buffer, touched, start, cols, rows);
            }
            else if (!twoDigit && effect.Font.Glyphs.TryGetValue(lo, out var glyph))
            {
                RenderFullGlyph(effect, glyph, ctx, buffer, touched, start, cols, rows);
            }
            else
            {
                // Also reached for a two-digit value whose narrow glyphs are missing, because it
                // never falls back to the full-size glyphs.
                BlankMatrix(ctx, buffer, touched, start, matrixSize);
            }
        }

        return BlendInfo.Replace;
    }

    /// <summary>
    /// The registry path multiplies the slot value by its DisplayScale. If the registry is missing,
    /// or the slot index is negative, it falls through to the reflection path.
    /// </summary>
    private static int ResolveIntProperty(string propertyName, EffectRenderContext ctx)
    {
        // Prefer the registry slot; preserve the Telemetry.* -> reflection fallback for raw-PropertyName telemetry
        // names that aren't registered as slots.
        if (ctx.Bag != null && ctx.Registry != null)
        {
            var slot = ctx.Registry.GetSlot(propertyName);
            if (slot >= 0)
            {
                // The cast truncates toward zero: 12.9 becomes 12 and -1.5 becomes -1.
                return (int)(ctx.Bag.GetNumeric(slot) * ctx.Registry.GetMetadata(slot).DisplayScale);
            }
        }

        // Telemetry.<PropertyName> resolves any numeric TelemetryData property by runtime reflection.
        // Falls back to Gear for unknown properties.
        if (propertyName.StartsWith("Telemetry.", StringComparison.OrdinalIgnoreCase))
        {
            var name = propertyName["Telemetry.".Length..];
            var pi = typeof(TelemetryData).GetProperty(name);
            if (pi != null)
            {
                var value = pi.GetValue(ctx.Telemetry);
                if (value is double d) return (int)d;
                if (value is string s)
                {
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var sd)
                        ? (int)sd
                        : ctx.Telemetry.Gear;
                }
                if (value is IConvertible ic and not char and not DateTime and not DBNull) return (int)ic.ToDouble(CultureInfo.CurrentCulture);
            }
        }
        // Also the result for names without the Telemetry. prefix and for property names that
        // don't exist on TelemetryData.
        return ctx.Telemetry.Gear;
    }

    /// <summary>Decodes the gear key into a display breakdown: <c>-2</c> → <c>R</c> + <c>2</c>, <c>-1</c> → <c>R</c>,
    /// neutral → <c>N</c>, 1–9 → the digit, 10–20 → tens + units, anything else → empty.</summary>
    internal static (bool twoDigit, string? hi, string lo) DecodeGear(int gear)
    {
        // For example, 14 gives (true, "1", "4"), -2 gives (true, "R", "2"), 7 gives (false, null,
        // "7") and 21 gives (false, null, "").
        return (gear == -2)
            ? (true, "R", "2")
            : (gear == -1)
                ? (false, null, "R")
                : (gear == 0)
                    ? (false, null, "N")
                    : gear is >= 1 and <= 9
                        ? (false, null, gear.ToString())
                        : gear is >= 10 and <= 20
                            ? (true, (gear / 10).ToString(), (gear % 10).ToString())
                            : (false, null, string.Empty);
    }

    private static RgbColor GetGeneratedColor(
        MatrixGlyphEffect effect,
        int row,
        int col,
        int cols,
        int rows)
    {
        // In solid mode every pixel gets the same color.
        if (effect.ColorMode != MatrixColorMode.Gradient) return effect.Color;

        // Without an explicit gradient, a fully opaque left-to-right gradient is built from Color
        // to GradientEndColor.
        var gradient = effect.Gradient
            ?? GradientDefinition.FromTwoColors(
                   new ArgbColor(255, effect.Color.R, effect.Color.G, effect.Color.B),
                   new ArgbColor(255, effect.GradientEndColor.R, effect.GradientEndColor.G, effect.GradientEndColor.B),
                   GradientDirection.LeftToRight);
        // Positions are normalized to 0..1, and a single column or row maps to 0 to avoid dividing
        // by zero. For example, col 2 of 5 gives 0.5.
        var xNorm = cols <= 1 ? 0.0 : (double)col / (cols - 1);
        var yNorm = rows <= 1 ? 0.0 : (double)row / (rows - 1);
        var t = GradientProjector.Project(xNorm, yNorm, gradient.Direction, gradient.CustomAngleDegrees);
        var argb = GradientEvaluator.Sample(gradient.Stops, t);
        return ToRgb(argb);
    }

    private static RgbColor ToRgb(WmColor color) =>
        new(color.R, color.G, color.B);

    /// <summary>
    /// Writes black to every in-range slot of the matrix. Touched becomes true when there is no
    /// authoring overlay. It becomes false for excluded or transparent LEDs so that lower layers
    /// show through them. It becomes true for every other LED.
    /// </summary>
    private static void BlankMatrix(
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched,
        int groupStart,
        int matrixSize)
    {
        for (var offset = 0; offset < matrixSize; offset++)
        {
            var i = groupStart + offset;
            // Slots outside either array are skipped rather than thrown on.
            if (i < 0 || i >= buffer.Length || i >= touched.Length)
            {
                continue;
            }

            if (ctx.Authoring is null)
            {
                buffer[i] = default;
                touched[i] = true;
                continue;
            }

            if (!ctx.Authoring.Includes(i) ||
                (ctx.Authoring.TryResolveAssignment(i, out var blankAssignment) &&
                 blankAssignment is { Kind: SimOs.Core.Led.Profiles.Authoring.LedColorAssignmentKind.Transparent }))
            {
                buffer[i] = default;
                touched[i] = false;
                continue;
            }

            // An included, non-transparent LED still owns its blank so nothing underneath shows through.
            buffer[i] = default;
            touched[i] = true;
        }
    }

    private static void RenderFullGlyph(
        MatrixGlyphEffect effect,
        byte[] glyph,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched,
        int groupStart,
        int cols,
        int rows)
    {
        for (var row = 0; row < rows; row++)
        {
            // Each row is one byte, and the leftmost column tests the highest used bit. For
            // example, with cols 5, column 0 tests mask 16 and column 4 tests mask 1.
            var bits = glyph[row];
            for (var col = 0; col < cols; col++)
            {
                var foreground = (bits & (1 << (cols - 1 - col))) != 0;
                var generated = GetGeneratedColor(effect, row, col, cols, rows);
                SetPixel(buffer, touched, ctx, groupStart, row, col, foreground, generated, cols, rows * cols);
            }
        }
    }

    /// <summary>Two narrow digits packed into one matrix: the high digit in the first <c>N</c> columns, the low
    /// digit in the last <c>N</c> columns (<c>N = font.NarrowCols</c>, at most <c>cols / 2</c>). Columns in between
    /// are written as background.</summary>
    private static void RenderTwoDigitGlyph(
        MatrixGlyphEffect effect,
        byte[] hiGlyph,
        byte[] loGlyph,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched,
        int groupStart,
        int cols,
        int rows)
    {
        // Clamp N <= cols/2 so an oversized NarrowCols can't make the hi/lo bands overlap.
        var n = Math.Clamp(effect.Font.NarrowCols, 1, Math.Max(1, cols / 2));
        for (var row = 0; row < rows; row++)
        {
            var hiBits = hiGlyph[row];
            var loBits = loGlyph[row];
            for (var col = 0; col < cols; col++)
            {
                bool foreground;
                // For example, with cols 8 and NarrowCols 3, n is 3. Columns 0–2 read hi bits
                // 2..0, columns 5–7 read lo bits 2..0, and columns 3–4 are background. With cols
                // 5, n clamps to 2, and column 2 alone is background.
                if (col < n)
                {
                    foreground = ((hiBits >> (n - 1 - col)) & 1) != 0;
                }
                else if (col >= cols - n)
                {
                    foreground = ((loBits >> (cols - 1 - col)) & 1) != 0;
                }
                else
                {
                    foreground = false;
                }

                var generated = GetGeneratedColor(effect, row, col, cols, rows);
                SetPixel(buffer, touched, ctx, groupStart, row, col, foreground, generated, cols, rows * cols);
            }
        }
    }

    /// <summary>
    /// Maps (row, col) to groupStart + row × cols + col. Positions outside the matrix or outside
    /// either array are ignored.
    /// </summary>
    private static void SetPixel(
        RgbColor[] buffer,
        bool[] touched,
        EffectRenderContext ctx,
        int groupStart,
        int row,
        int col,
        bool foreground,
        RgbColor generated,
        int cols,
        int matrixSize)
    {
        var offset = row * cols + col;
        if (offset < 0 || offset >= matrixSize)
        {
            return;
        }

        var i = groupStart + offset;
        if (i < 0 || i >= buffer.Length || i >= touched.Length)
        {
            return;
        }

        // Background pixels are always written as black. Whether they count as touched follows the
        // same authoring rule as BlankMatrix.
        if (!foreground)
        {
            buffer[i] = default;
            if (ctx.Authoring is null)
            {
                touched[i] = true;
            }
            else
            {
                touched[i] = ctx.Authoring.Includes(i) &&
                             (!ctx.Authoring.TryResolveAssignment(i, out var backgroundAssignment) ||
                              backgroundAssignment is not { Kind: SimOs.Core.Led.Profiles.Authoring.LedColorAssignmentKind.Transparent });
            }

            return;
        }

        var resolved = generated;
        // A foreground pixel is written only when there is no overlay, or when TryResolveColor
        // accepts it, using the authored color if one exists. Otherwise the slot and its touched
        // flag stay as they were.
        if (ctx.Authoring is null || ctx.Authoring.TryResolveColor(i, generated, out resolved))
        {
            buffer[i] = resolved;
            touched[i] = true;
        }
    }
}
