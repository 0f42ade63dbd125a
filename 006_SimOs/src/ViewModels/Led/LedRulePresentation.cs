/*
 * Derives display-only visuals for LED rule rows from a rule's condition object and its effect,
 * keeping no state beyond static readonly tables. IconFor walks the condition tree to the first
 * non-empty simple property and matches it against an ordered substring table, and looks at the
 * effect type only when no property is found. LampsFor and MainColorOf read an effect's primary
 * colour, while GradientFor builds a horizontal swatch from ramp data or a fixed palette. Every
 * brush is frozen before it is returned.
 */
using System.Collections.Generic;
using System.Linq;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Gradient;

namespace SimOs.ViewModels.Led;

/// <summary>
/// Presentation-only derivations for the rules panel (spec §6): the leading icon a rule
/// row shows (task 27 — from the first simple property in the rule's condition, with
/// source-name substrings as a fallback), and the lamp-colour pair + gradient
/// swatch shown on collapsed rows and the closed Action picker button. Separate from the
/// effect editor panels' own render-time derivation logic so the rules panel can read
/// colours straight off a composed effect without instantiating an editor panel.
/// </summary>
public static class LedRulePresentation
{
    public static LedRuleIcon IconFor(object condition, ILedEffect effect)
    {
        var firstProperty = FirstProperty(condition);
        if (!string.IsNullOrEmpty(firstProperty))
        {
            // Lowercasing before the ordinal match lets mixed-case names hit the lowercase table
            // entries. For example, "PitLimiterActive" becomes "pitlimiteractive", passes the
            // earlier entries, and matches "pitlimiter", giving Gauge.
            var propertyLower = firstProperty.ToLowerInvariant();
            foreach (var (sourceName, icon) in PropertyIcons)
            {
                if (propertyLower.Contains(sourceName, System.StringComparison.Ordinal))
                {
                    return icon;
                }
            }
            // A property that matches no table entry still gets Spark and never falls through to
            // the effect-based icon below.
            return LedRuleIcon.Spark;
        }

        // This is reached only when the condition is of an unrecognised type or when every simple
        // property in it is null or empty.
        return effect switch
        {
            FlagColorMapEffect => LedRuleIcon.Flag,
            RpmBarEffect => LedRuleIcon.Bars,
            MatrixGlyphEffect => LedRuleIcon.Gear,
            _ => LedRuleIcon.Circle,
        };
    }

    /// <summary>The two lamps shown on a collapsed rule row / the closed Action picker
    /// button (spec §6.3) — the effect's own colour(s) paired with a darker companion.</summary>
    public static IReadOnlyList<System.Windows.Media.Brush> LampsFor(ILedEffect effect)
    {
        // The alternating pair shows both of its own colours instead of a main colour and its
        // darker companion. Any other effect, including a per-LED effect whose Colors is null or
        // empty, yields an empty array, so the caller gets an empty list.
        var colors = effect switch
        {
            SolidColorEffect solid => Pair(solid.Color),
            FlashEffect flash => Pair(flash.OnColor),
            PulseEffect pulse => Pair(pulse.PeakColor),
            AlternatingPairEffect pair => new[] { ToColor(pair.ColorA), ToColor(pair.ColorB) },
            PerLedColorsEffect perLed when perLed.Colors is { Count: > 0 } => Pair(perLed.Colors[0]),
            MatrixGlyphEffect glyph => Pair(glyph.Color),
            _ => System.Array.Empty<System.Windows.Media.Color>(),
        };

        var brushes = new System.Collections.Generic.List<System.Windows.Media.Brush>();
        // Each colour becomes its own frozen SolidColorBrush, in the same order as the colours.
        brushes.AddRange(colors.Select(Freeze));
        return brushes;
    }

    /// <summary>Rainbow swatch for rows with no main colour (RPM bar, "Timed colors") —
    /// a stop count→colour sweep left-to-right.</summary>
    public static System.Windows.Media.Brush? GradientFor(ILedEffect effect)
    {
        (System.Windows.Media.Color Color, double Position)[]? stops = effect switch
        {
            FlagColorMapEffect => EvenlySpaced(FlagColors),
            RpmBarEffect rpm when rpm.Mode == RpmBarMode.Manual
                && rpm.PerLedColors is { Count: > 1 }
                => Ramp(rpm.PerLedColors, rpm.ColorRampPositions),
            RpmBarEffect rpm when rpm.AutoColorRamp is { Count: > 1 }
                => Ramp(rpm.AutoColorRamp, rpm.ColorRampPositions),
            RpmBarEffect => EvenlySpaced(RpmColors),
            GradientEffect gradient when gradient.Stops is { Count: > 1 }
                => gradient.Stops.OrderBy(stop => stop.Position)
                    .Select(stop => (stop.Color.ToMediaColor(), stop.Position))
                    .ToArray(),
            _ => null,
        };

        // The RPM cases are tried in order: the manual per-LED colours when there are at least
        // two, then the auto ramp when it has at least two, then the fixed palette. A gradient
        // effect with fewer than two stops gets no swatch.
        if (stops is null)
        {
            return null;
        }

        var collection = new System.Windows.Media.GradientStopCollection();
        foreach (var (color, position) in stops)
        {
            collection.Add(new System.Windows.Media.GradientStop(color, position));
        }

        // An angle of 0 runs the stops left to right. Freezing the brush makes it immutable so it
        // can be shared.
        var brush = new System.Windows.Media.LinearGradientBrush(collection, 0);
        brush.Freeze();
        return brush;
    }

    /// <summary>The rule's "main" colour for switch-role detection (spec §6.3) — null for
    /// effects that have no solid colour.</summary>
    public static System.Windows.Media.Color? MainColorOf(ILedEffect effect) => effect switch
    {
        SolidColorEffect solid => ToColor(solid.Color),
        FlashEffect flash => ToColor(flash.OnColor),
        PulseEffect pulse => ToColor(pulse.PeakColor),
        _ => null,
    };

    /// <summary>
    /// The search is depth-first: a not-condition is unwrapped, and a compound takes the first
    /// child, in list order, whose recursive result is non-empty.
    /// </summary>
    private static string? FirstProperty(object condition) => condition switch
    {
        SimOs.Core.Dashboard.Editor.EditableSimpleCondition simple => simple.Property,
        SimOs.Core.Dashboard.Editor.EditableNotCondition not => FirstProperty(not.Inner),
        SimOs.Core.Dashboard.Editor.EditableCompoundCondition compound => compound.Conditions
            .Select(FirstProperty)
            .FirstOrDefault(property => !string.IsNullOrEmpty(property)),
        _ => null,
    };

    private static (System.Windows.Media.Color Color, double Position)[] Ramp(
        System.Collections.Generic.IReadOnlyList<SimOs.Models.Data.Commands.Led.RgbColor> colors,
        System.Collections.Generic.IReadOnlyList<double>? positions)
    {
        // Positions are used only when there is exactly one per colour; otherwise the colours are
        // spread evenly. For example, three colours with null positions land at 0, 0.5 and 1.
        if (positions is null || positions.Count != colors.Count)
        {
            return EvenlySpaced(colors.Select(ToColor).ToArray());
        }

        // Sorting by position means positions supplied out of order still produce ascending
        // gradient stops.
        return colors
            .Select((color, index) => (ToColor(color), positions[index]))
            .OrderBy(stop => stop.Item2)
            .ToArray();
    }

    /// <summary>
    /// A single colour sits at 0, which avoids dividing by zero. Five colours land at 0, 0.25, 0.5,
    /// 0.75 and 1, and an empty array yields no stops.
    /// </summary>
    private static (System.Windows.Media.Color Color, double Position)[] EvenlySpaced(
        System.Windows.Media.Color[] colors) =>
        colors
            .Select((color, index) => (color, colors.Length == 1 ? 0 : (double)index / (colors.Length - 1)))
            .ToArray();

    private static System.Windows.Media.Color[] Pair(SimOs.Models.Data.Commands.Led.RgbColor color)
    {
        var main = ToColor(color);
        // Each channel is halved with integer division, so (255, 140, 0) becomes (127, 70, 0).
        var darker = System.Windows.Media.Color.FromRgb(
            (byte)(main.R / 2),
            (byte)(main.G / 2),
            (byte)(main.B / 2));
        return new[] { main, darker };
    }

    private static System.Windows.Media.Color ToColor(SimOs.Models.Data.Commands.Led.RgbColor color) =>
        System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);

    private static System.Windows.Media.Brush Freeze(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    // The first matching substring wins.
    private static readonly (string Source, LedRuleIcon Icon)[] PropertyIcons =
    {
        ("flag", LedRuleIcon.Flag),
        ("abs", LedRuleIcon.Pulse),
        ("tractioncontrol", LedRuleIcon.Pulse),
        ("drs", LedRuleIcon.Wing),
        ("spotter", LedRuleIcon.Car),
        ("carleft", LedRuleIcon.Car),
        ("carright", LedRuleIcon.Car),
        ("pitlimiter", LedRuleIcon.Gauge),
        ("pitlane", LedRuleIcon.Gauge),
        ("speed", LedRuleIcon.Gauge),
        ("fuel", LedRuleIcon.Fuel),
        ("rpm", LedRuleIcon.Bars),
        ("shift", LedRuleIcon.Bars),
        ("gear", LedRuleIcon.Gear),
        ("temp", LedRuleIcon.Thermometer),
    };

    /// <summary>
    /// GradientFor uses this palette, evenly spaced, as the swatch for flag colour-map effects.
    /// </summary>
    private static readonly System.Windows.Media.Color[] FlagColors =
    {
        System.Windows.Media.Color.FromRgb(0xff, 0x00, 0x00), // red
        System.Windows.Media.Color.FromRgb(0xff, 0x8c, 0x00), // orange
        System.Windows.Media.Color.FromRgb(0xff, 0xff, 0x00), // yellow
        System.Windows.Media.Color.FromRgb(0x00, 0xdc, 0x00), // green
        System.Windows.Media.Color.FromRgb(0x00, 0x64, 0xff), // blue
    };

    /// <summary>
    /// This palette is the fallback swatch for RPM bars that have no usable ramp of two or more
    /// colours.
    /// </summary>
    private static readonly System.Windows.Media.Color[] RpmColors =
    {
        System.Windows.Media.Color.FromRgb(0x00, 0xdc, 0x00),
        System.Windows.Media.Color.FromRgb(0xff, 0xdc, 0x00),
        System.Windows.Media.Color.FromRgb(0xff, 0x00, 0x00),
    };
}
