/*
 * Maps lowercase "@"-prefixed token strings to the ARGB colors of a DashboardTheme, and writes a
 * color back into a copy of the theme under the same name without the "@". Resolve and Apply each
 * hold their own switch over the same 27 names, so a new theme color has to be added to both.
 * IsKnownName answers by calling Resolve on DashboardTheme.Default, so it reflects Resolve's list
 * only. IsColorStyleProperty is a separate fixed list of pod style property names whose values may
 * hold such tokens.
 */
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Canonical theme color tokens and ARGB resolution/application shared by the
/// dashboard theme editor API and command runtime.
/// </summary>
public static class DashboardThemeColorTokens
{
    /// <summary>
    /// Returns whether a pod style property contains a theme color token.
    /// </summary>
    public static bool IsColorStyleProperty(string propertyName) =>
        propertyName switch
        {
            "BackgroundColor"
                or "ForegroundColor"
                or "TextColor"
                or "AccentColor"
                or "BorderColor"
                or "MarkerColor"
                or "LabelColor"
                or "BackgroundGradientStart"
                or "BackgroundGradientEnd"
                or "HeaderBackgroundColor"
                or "HeaderForegroundColor"
                or "BorderGradientStart"
                or "BorderGradientEnd"
                or "ButtonBorderColor"
                or "BarFillColor"
                or "BarBackgroundColor"
                or "SliderThumbColor" => true,
            _ => false,
        };

    /// <summary>
    /// Resolves an "@token" reference to the ARGB color stored in a dashboard theme.
    /// </summary>
    public static ArgbColor Resolve(DashboardTheme theme, string token)
    {
        // Only theme is checked here; a null token fails at ToLowerInvariant with a
        // NullReferenceException rather than an ArgumentException.
        ArgumentNullException.ThrowIfNull(theme);

        // Lowercasing makes matching case-insensitive, so "@Accent" and "@ACCENT" both return
        // AccentColor. The leading "@" is required: "accent" alone falls to the default arm and
        // throws ArgumentException.
        return token.ToLowerInvariant() switch
        {
            "@background" => theme.BackgroundColor,
            "@pod-background" => theme.PodBackgroundColor,
            "@panel-background" => theme.PanelBackgroundColor,
            "@raised-background" => theme.RaisedBackgroundColor,
            "@hover-background" => theme.HoverBackgroundColor,
            "@surface-overlay" => theme.SurfaceOverlayColor,
            "@pill-overlay" => theme.PillOverlayColor,
            "@hairline-overlay" => theme.HairlineOverlayColor,
            "@separator-overlay" => theme.SeparatorOverlayColor,
            "@foreground" => theme.ForegroundColor,
            "@accent" => theme.AccentColor,
            "@label" => theme.LabelColor,
            "@positive" => theme.PositiveColor,
            "@negative" => theme.NegativeColor,
            "@warning" => theme.WarningColor,
            "@danger" => theme.DangerColor,
            "@throttle" => theme.ThrottleColor,
            "@brake" => theme.BrakeColor,
            "@clutch" => theme.ClutchColor,
            "@pod-border" => theme.PodBorderColor,
            "@grid-line" => theme.GridLineColor,
            "@popup-background" => theme.PopupBackgroundColor,
            "@popup-text" => theme.PopupTextColor,
            "@overlay-background" => theme.OverlayBackgroundColor,
            "@overlay-border" => theme.OverlayBorderColor,
            "@overlay-bar-background" => theme.OverlayBarBackgroundColor,
            "@overlay-bar-fill" => theme.OverlayBarFillColor,
            _ => throw new ArgumentException($"Unknown dashboard theme color token '{token}'.", nameof(token)),
        };
    }

    /// <summary>
    /// Returns true when a dashboard theme property name is editable as a theme color.
    /// </summary>
    public static bool IsKnownName(string name)
    {
        // Membership is tested by letting Resolve throw. The theme argument only has to be
        // non-null, and the resolved color is discarded.
        try
        {
            // The caller passes a bare name and the "@" is added here. For example, "Grid-Line"
            // becomes "@Grid-Line", which matches "@grid-line" after lowercasing, so the method
            // returns true. A null name concatenates to just "@", which is unknown and returns
            // false.
            Resolve(DashboardTheme.Default, "@" + name);
            return true;
        }
        catch (ArgumentException)
        {
            // Only ArgumentException is caught, which is what Resolve throws for an unrecognised
            // token; any other exception propagates.
            return false;
        }
    }

    /// <summary>
    /// Applies one editable dashboard theme color and returns the updated theme.
    /// </summary>
    public static DashboardTheme Apply(DashboardTheme theme, string name, ArgbColor color)
    {
        // The input theme is never modified: each arm builds a new instance through a with
        // expression that differs only in the one color.
        ArgumentNullException.ThrowIfNull(theme);

        // Names here carry no "@", unlike Resolve. Matching is case-insensitive, so Apply(theme,
        // "Accent", c) returns a copy whose AccentColor is c. An unknown name throws
        // ArgumentException and no copy is made.
        return name.ToLowerInvariant() switch
        {
            "background" => theme with { BackgroundColor = color },
            "pod-background" => theme with { PodBackgroundColor = color },
            "panel-background" => theme with { PanelBackgroundColor = color },
            "raised-background" => theme with { RaisedBackgroundColor = color },
            "hover-background" => theme with { HoverBackgroundColor = color },
            "surface-overlay" => theme with { SurfaceOverlayColor = color },
            "pill-overlay" => theme with { PillOverlayColor = color },
            "hairline-overlay" => theme with { HairlineOverlayColor = color },
            "separator-overlay" => theme with { SeparatorOverlayColor = color },
            "foreground" => theme with { ForegroundColor = color },
            "accent" => theme with { AccentColor = color },
            "label" => theme with { LabelColor = color },
            "positive" => theme with { PositiveColor = color },
            "negative" => theme with { NegativeColor = color },
            "warning" => theme with { WarningColor = color },
            "danger" => theme with { DangerColor = color },
            "throttle" => theme with { ThrottleColor = color },
            "brake" => theme with { BrakeColor = color },
            "clutch" => theme with { ClutchColor = color },
            "pod-border" => theme with { PodBorderColor = color },
            "grid-line" => theme with { GridLineColor = color },
            "popup-background" => theme with { PopupBackgroundColor = color },
            "popup-text" => theme with { PopupTextColor = color },
            "overlay-background" => theme with { OverlayBackgroundColor = color },
            "overlay-border" => theme with { OverlayBorderColor = color },
            "overlay-bar-background" => theme with { OverlayBarBackgroundColor = color },
            "overlay-bar-fill" => theme with { OverlayBarFillColor = color },
            _ => throw new ArgumentException($"Unknown dashboard theme color token '{name}'.", nameof(name)),
        };
    }
}
