/*
 * Turns an overlay state plus a binding name into display text or a number. ResolveRawValue
 * answers Title and Type for any state, then switches on the concrete state type to a per-type
 * name table. Unknown names or state types give null. ResolveString gives ClutchMode values fixed
 * display names and applies an optional invariant-culture format. ResolveDouble accepts a numeric
 * literal before any lookup. ResolveFormatTemplate fills {Name} placeholders through
 * ResolveString.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Models.Enums;

namespace SimOs.Core.Dashboard.Rendering.Skia;

public static partial class OverlayDataResolver
{
    public static string? ResolveString(IOverlayState state, string binding, string? formatString = null)
    {
        if (string.IsNullOrEmpty(binding))
        {
            return null;
        }

        object? value = ResolveRawValue(state, binding);
        if (value is null)
        {
            return null;
        }

        // This is checked before the format branch, so a ClutchMode value gets its display name
        // even when a format string is passed.
        if (value is ClutchMode mode)
        {
            return GetClutchModeDisplayName(mode);
        }

        // Values that are not IFormattable, such as strings, ignore the format and fall through to
        // ToString.
        if (!string.IsNullOrEmpty(formatString) && value is IFormattable formattable)
        {
            return formattable.ToString(formatString, CultureInfo.InvariantCulture);
        }

        return value.ToString();
    }

    public static double? ResolveDouble(IOverlayState state, string binding)
    {
        if (string.IsNullOrEmpty(binding))
        {
            return null;
        }

        // Try parsing as literal number first
        if (double.TryParse(binding, CultureInfo.InvariantCulture, out double literal))
        {
            return literal;
        }

        // This is reached only when the binding is not an invariant-culture number, so "1.5"
        // returns 1.5 directly. Only double, float, int and long raw values convert, and any other
        // type yields null.
        object? value = ResolveRawValue(state, binding);
        return value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            _ => null
        };
    }

    public static string ResolveFormatTemplate(IOverlayState state, string template)
    {
        // Each token is resolved without a format, and a null result becomes an empty string. For
        // example, "{Unit} {Title}" on a bite-point state, which has no Unit, gives a space
        // followed by the title.
        return PlaceholderRegex().Replace(template, match =>
        {
            string bindingPath = match.Groups[1].Value;
            return ResolveString(state, bindingPath) ?? string.Empty;
        });
    }

    private static object? ResolveRawValue(IOverlayState state, string binding)
    {
        // Title and Type are answered for every state type here, so the per-type tables need not
        // repeat them.
        switch (binding)
        {
            case "Title": return state.Title;
            case "Type": return state.Type;
        }

        return state switch
        {
            SimpleValueOverlayState simple => ResolveSimpleValue(simple, binding),
            BitePointOverlayState bitePoint => ResolveBitePoint(bitePoint, binding),
            ClutchModeOverlayState clutchMode => ResolveClutchMode(clutchMode, binding),
            _ => null
        };
    }

    private static object? ResolveSimpleValue(SimpleValueOverlayState state, string binding)
    {
        return binding switch
        {
            "Value" => state.Value,
            "Unit" => state.Unit,
            "MinValue" => state.MinValue,
            "MaxValue" => state.MaxValue,
            "CurrentValue" => state.CurrentValue,
            "OverlayType" => state.Type,
            _ => null
        };
    }

    private static object? ResolveBitePoint(BitePointOverlayState state, string binding)
    {
        return binding switch
        {
            "ClutchMode" => state.ClutchMode,
            "BitePoint" => state.BitePoint,
            "CurrentClutchPosition" => state.CurrentClutchPosition,
            "IsAdjusting" => state.IsAdjusting,
            _ => null
        };
    }

    private static object? ResolveClutchMode(ClutchModeOverlayState state, string binding)
    {
        return binding switch
        {
            "ClutchMode" => state.ClutchMode,
            _ => null
        };
    }

    private static string GetClutchModeDisplayName(ClutchMode mode)
    {
        return mode switch
        {
            ClutchMode.Combined => "Combined",
            ClutchMode.Separate => "Separate",
            ClutchMode.Auto => "Auto Clutch",
            ClutchMode.Launch => "Launch Control",
            ClutchMode.Button => "Button Mode",
            ClutchMode.None => "Disabled",
            _ => "Unknown"
        };
    }

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex PlaceholderRegex();
}
