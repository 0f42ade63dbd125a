/*
 * Provides the shared base for pod renderers. Subclasses supply a pod type and a Render method,
 * then call the static helpers here for several jobs: drawing backgrounds and text, resolving the
 * active telemetry binding, reading that binding's value from TelemetryData by property name, and
 * turning values, labels, units and gears into display strings and colors. Property reads go
 * through compiled getters built once, when the class is initialized, so no reflection runs per
 * frame. The helpers hold no instance state.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Base class for SkiaSharp pod renderers.
/// </summary>
public abstract class SkiaPodRendererBase : ISkiaPodRenderer
{
    /// <summary>
    /// Keys use ordinal, case-sensitive comparison, so a binding must match the TelemetryData
    /// property name character for character.
    /// </summary>
    private static readonly FrozenDictionary<string, Func<TelemetryData, object?>> TelemetryAccessors =
        BuildTelemetryAccessors();

    /// <summary>
    /// Builds one delegate per readable public instance property by compiling an expression tree of
    /// the form t =&gt; (object)t.Property; the conversion boxes value-type results.
    /// </summary>
    private static FrozenDictionary<string, Func<TelemetryData, object?>> BuildTelemetryAccessors()
    {
        var properties = typeof(TelemetryData).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var accessors = new Dictionary<string, Func<TelemetryData, object?>>(properties.Length, StringComparer.Ordinal);
        var telemetryParameter = Expression.Parameter(typeof(TelemetryData), "t");

        foreach (var property in properties)
        {
            // Write-only properties have no getter to compile.
            if (!property.CanRead)
            {
                continue;
            }

            var propertyAccess = Expression.Property(telemetryParameter, property);
            var convert = Expression.Convert(propertyAccess, typeof(object));
            var lambda = Expression.Lambda<Func<TelemetryData, object?>>(convert, telemetryParameter);
            accessors[property.Name] = lambda.Compile();
        }

        // The key set never changes after the build, so it is frozen for faster lookups.
        return accessors.ToFrozenDictionary(StringComparer.Ordinal);
    }

    public abstract PodType SupportedType { get; }

    public virtual bool IsAnimating => false;

    public abstract void Render(
        SKCanvas canvas,
        SKRect bounds,
        PodConfiguration config,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context);

    // -- Shared helpers (static — no instance state) --

    protected static SKRect DrawPodBackground(
        SKCanvas canvas,
        SKRect bounds,
        DashboardTheme theme,
        PodStyleOverrides? overrides = null)
        => DashRenderKit.DrawPodBackground(canvas, bounds, theme, overrides);

    protected static void DrawCenteredText(
        SKCanvas canvas,
        string text,
        SKRect bounds,
        float fontSize,
        DashboardTheme theme,
        SKColor? colorOverride = null)
        => DashRenderKit.DrawCenteredText(canvas, text, bounds, fontSize, theme, colorOverride);

    protected static void DrawText(
        SKCanvas canvas,
        string text,
        float x,
        float y,
        float fontSize,
        DashboardTheme theme,
        SKColor? colorOverride = null,
        bool isLabel = false,
        SKTextAlign alignment = SKTextAlign.Left)
        => DashRenderKit.DrawText(canvas, text, x, y, fontSize, theme, colorOverride, isLabel, alignment);

    /// <summary>
    /// Returns null for an empty name or a name matching no property, so unknown bindings behave
    /// like missing data, which FormatValue renders as "--".
    /// </summary>
    protected static object? GetTelemetryValue(TelemetryData? telemetry, string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
        {
            return null;
        }

        return TelemetryAccessors.TryGetValue(propertyName, out var accessor)
            ? accessor(telemetry!)
            : null;
    }

    protected static bool IsFieldProvided(TelemetryData? telemetry, string? binding)
        => SimOs.Core.GameTelemetry.TelemetryFieldAvailability.IsProvided(telemetry, binding);

    /// <summary>
    /// The cycle position is looked up in PodCycleStates under the pod's primary DataBinding. For
    /// example, with CycleBindings ["A","B"], a stored index of 1 yields "B", while an index of 2
    /// or no stored state yields DataBinding.
    /// </summary>
    protected static string GetActiveBinding(PodConfiguration config, SkiaDashboardRenderContext context)
    {
        if (config.CycleBindings is not { Count: > 0 })
        {
            return config.DataBinding;
        }

        return context.PodCycleStates.TryGetValue(config.DataBinding, out var index)
               && index < config.CycleBindings.Count
            ? config.CycleBindings[index]
            : config.DataBinding;
    }

    /// <summary>
    /// Order matters here. Null and NaN are handled first. Float and double values then get a
    /// chance at duration and custom formatting before the plain numeric formats. Without a format
    /// string, floating values use "0" and drop their fraction, so 12.6 shows as "13".
    /// </summary>
    protected static string? FormatValue(object? value, string? formatString = null)
    {
        if (value is null) return "--";

        // Treat NaN as missing data - display nothing.
        if (value is float f && float.IsNaN(f)) return string.Empty;
        if (value is double d && double.IsNaN(d)) return string.Empty;

        if ((value is float || value is double) && DashboardValueFormatter.TryFormatDuration(Convert.ToDouble(value), formatString, out var durationText))
        {
            return durationText;
        }

        if ((value is float || value is double) && DashboardValueFormatter.TryFormatCustom(Convert.ToDouble(value), formatString, out var customText))
        {
            return customText;
        }

        return value switch
        {
            float v => string.IsNullOrEmpty(formatString) ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString(formatString, CultureInfo.InvariantCulture),
            double v => string.IsNullOrEmpty(formatString) ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString(formatString, CultureInfo.InvariantCulture),
            int v => string.IsNullOrEmpty(formatString) ? v.ToString(CultureInfo.InvariantCulture) : v.ToString(formatString, CultureInfo.InvariantCulture),
            TimeSpan ts => FormatTimeSpan(ts, formatString),
            bool b => b ? "ON" : "OFF",
            _ => value.ToString() ?? "--"
        };
    }

    /// <summary>
    /// A zero span shows a placeholder. Without a format string, 45.123 s gives "45.123" and 83.456
    /// s gives "1:23.456". Minutes come from TotalMinutes, so a span over an hour keeps counting
    /// minutes, e.g. "61:05.000".
    /// </summary>
    protected static string FormatTimeSpan(TimeSpan ts, string? formatString = null)
    {
        if (ts == TimeSpan.Zero) return "--:--.--";
        if (!string.IsNullOrEmpty(formatString))
        {
            return ts.ToString(formatString, CultureInfo.InvariantCulture);
        }

        return ts.TotalMinutes < 1
            ? $"{ts.Seconds}.{ts.Milliseconds:000}"
            : $"{(int)ts.TotalMinutes}:{ts.Seconds:00}.{ts.Milliseconds:000}";
    }

    /// <summary>
    /// A negative delta picks PositiveColor and a positive one NegativeColor. Zero uses the
    /// foreground color, and so does NaN, because it fails both comparisons.
    /// </summary>
    protected static SKColor GetDeltaColor(double delta, DashboardTheme theme) => delta switch
    {
        < 0 => theme.PositiveColor.ToSkColor(),
        > 0 => theme.NegativeColor.ToSkColor(),
        _ => theme.ForegroundColor.ToSkColor()
    };

    /// <summary>
    /// A custom label from the style overrides wins, then the registry's short label, then the raw
    /// binding name.
    /// </summary>
    protected static string GetLabel(PodConfiguration config, string activeBinding)
    {
        if (config.StyleOverrides?.CustomLabel is { } customLabel)
        {
            return customLabel;
        }

        if (DataBindingInfo.Registry.TryGetValue(activeBinding, out var info))
        {
            return info.ShortLabel;
        }

        return activeBinding;
    }

    protected static string? GetFormatString(string binding)
        => DataBindingInfo.Registry.TryGetValue(binding, out var info) ? info.FormatString : null;

    protected static string? GetUnit(string binding)
        => DataBindingInfo.Registry.TryGetValue(binding, out var info) ? info.Unit : null;

    /// <summary>
    /// Only -1 and 0 map to letters; any other value, including other negatives such as -2, prints
    /// as its number.
    /// </summary>
    protected static string GetGearText(int gear) => gear switch
    {
        -1 => "R",
        0 => "N",
        _ => gear.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// A foreground override wins even over the reverse and neutral colors.
    /// </summary>
    protected static SKColor GetGearColor(int gear, DashboardTheme theme, PodStyleOverrides? overrides)
    {
        if (overrides?.ForegroundColor is { } fg)
            return fg.ToSkColor();

        return gear switch
        {
            -1 => SKColors.Yellow, // Reverse
            0 => SKColors.Gray, // Neutral
            _ => theme.ForegroundColor.ToSkColor()
        };
    }
}
