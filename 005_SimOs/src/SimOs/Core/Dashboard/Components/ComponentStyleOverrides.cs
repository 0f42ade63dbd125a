/*
 * Holds optional style settings for a dashboard component, with null marking a setting that is
 * left unset. ResolveThemeColorTokens returns a copy in which colour properties named in
 * ThemeColorTokens take their colour from the given theme. In that copy, Shadow and Glow colours
 * written as '@'-prefixed tokens are resolved and stored back as hex strings. The receiver itself
 * is never modified, because the record is immutable and the method builds its result with a
 * `with` expression.
 */
using System.Collections.Generic;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Components;

public sealed record ComponentStyleOverrides
{
    /// <summary>
    /// Keys are matched against property names exactly as nameof produces them, such as
    /// "BorderColor". Values are handed unchanged to DashboardThemeColorTokens.Resolve. A key
    /// naming a property that ResolveThemeColorTokens does not list has no effect.
    /// </summary>
    public IReadOnlyDictionary<string, string>? ThemeColorTokens { get; init; }
    public ArgbColor? BackgroundColor { get; init; }
    public ArgbColor? ForegroundColor { get; init; }
    public ArgbColor? TextColor { get; init; }
    public ArgbColor? AccentColor { get; init; }
    public ArgbColor? LabelColor { get; init; }
    public ArgbColor? BorderColor { get; init; }

    /// <summary>
    /// Covers seventeen ArgbColor properties plus Shadow and Glow; all other properties pass
    /// through the copy untouched. A token entry wins over an explicit colour on the same property.
    /// The token map is carried into the result, so calling this again with another theme
    /// re-resolves from the tokens rather than keeping the earlier theme's colours.
    /// </summary>
    public ComponentStyleOverrides ResolveThemeColorTokens(DashboardTheme theme)
    {
        return this with
        {
            BackgroundColor = Resolve(nameof(BackgroundColor), BackgroundColor),
            ForegroundColor = Resolve(nameof(ForegroundColor), ForegroundColor),
            TextColor = Resolve(nameof(TextColor), TextColor),
            AccentColor = Resolve(nameof(AccentColor), AccentColor),
            LabelColor = Resolve(nameof(LabelColor), LabelColor),
            BorderColor = Resolve(nameof(BorderColor), BorderColor),
            BackgroundGradientStart = Resolve(nameof(BackgroundGradientStart), BackgroundGradientStart),
            BackgroundGradientEnd = Resolve(nameof(BackgroundGradientEnd), BackgroundGradientEnd),
            BorderGradientStart = Resolve(nameof(BorderGradientStart), BorderGradientStart),
            BorderGradientEnd = Resolve(nameof(BorderGradientEnd), BorderGradientEnd),
            HeaderBackgroundColor = Resolve(nameof(HeaderBackgroundColor), HeaderBackgroundColor),
            HeaderForegroundColor = Resolve(nameof(HeaderForegroundColor), HeaderForegroundColor),
            BarFillColor = Resolve(nameof(BarFillColor), BarFillColor),
            BarBackgroundColor = Resolve(nameof(BarBackgroundColor), BarBackgroundColor),
            MarkerColor = Resolve(nameof(MarkerColor), MarkerColor),
            ButtonBorderColor = Resolve(nameof(ButtonBorderColor), ButtonBorderColor),
            SliderThumbColor = Resolve(nameof(SliderThumbColor), SliderThumbColor),
            Shadow = ResolveShadow(Shadow, theme),
            Glow = ResolveGlow(Glow, theme),
        };

        // Local function that captures both this and theme. For example, with ThemeColorTokens
        // holding an entry for "AccentColor", AccentColor becomes the theme's colour even if a
        // value was already set. Without such an entry, the existing value, which may be null, is
        // returned as is.
        ArgbColor? Resolve(string propertyName, ArgbColor? color)
        {
            if (ThemeColorTokens is not null
                && ThemeColorTokens.TryGetValue(propertyName, out string? token))
            {
                return DashboardThemeColorTokens.Resolve(theme, token);
            }

            return color;
        }
    }

    private static ComponentShadow? ResolveShadow(ComponentShadow? shadow, DashboardTheme theme)
    {
        // The null-conditional makes the test null when shadow is null, and `!= true` treats that
        // null like false. So both a missing shadow and a colour not starting with '@' return the
        // input unchanged.
        if (shadow?.Color.StartsWith('@') != true)
        {
            return shadow;
        }

        // The whole string, '@' included, is passed as the token. The resulting ArgbColor is then
        // turned back into text because ComponentShadow stores its colour as a string.
        var color = DashboardThemeColorTokens.Resolve(theme, shadow.Color);
        return shadow with
        {
            Color = ToHex(color),
        };
    }

    private static string ToHex(ArgbColor color)
    {
        // Produces #AARRGGBB with two uppercase hex digits per channel, alpha first. For example,
        // A=255, R=16, G=32, B=0 gives "#FF102000".
        return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private static ComponentGlow? ResolveGlow(ComponentGlow? glow, DashboardTheme theme)
    {
        // Same rule as ResolveShadow: a null glow or a colour without a leading '@' is returned
        // unchanged.
        if (glow?.Color.StartsWith('@') != true)
        {
            return glow;
        }

        var color = DashboardThemeColorTokens.Resolve(theme, glow.Color);
        return glow with
        {
            Color = ToHex(color),
        };
    }

    /// <summary>
    /// From here on, only the colour properties, Shadow and Glow are rewritten by
    /// ResolveThemeColorTokens. Sizes, units, flags and text are copied as they are.
    /// </summary>
    public double? FontSize { get; init; }
    public FontSizeMode? FontSizeMode { get; init; }
    public ComponentLengthUnit? FontSizeUnit { get; init; }
    public int? FontWeight { get; init; }
    public bool? TabularNums { get; init; }
    public bool? IsLabel { get; init; }
    public string? FontFamily { get; init; }
    public FontRenderMode? FontRenderMode { get; init; }
    public string? SvgFontId { get; init; }
    public HorizontalContentAlignment? HorizontalAlignment { get; init; }
    public VerticalContentAlignment? VerticalAlignment { get; init; }

    public double? Padding { get; init; }
    public double? PaddingTop { get; init; }
    public double? PaddingBottom { get; init; }
    public double? PaddingLeft { get; init; }
    public double? PaddingRight { get; init; }

    public double? MarginTop { get; init; }
    public ComponentLengthUnit? MarginTopUnit { get; init; }
    public double? MarginBottom { get; init; }
    public ComponentLengthUnit? MarginBottomUnit { get; init; }
    public double? MarginLeft { get; init; }
    public ComponentLengthUnit? MarginLeftUnit { get; init; }
    public double? MarginRight { get; init; }
    public ComponentLengthUnit? MarginRightUnit { get; init; }

    public double? BorderThickness { get; init; }
    public double? CornerRadius { get; init; }
    public double? CornerRadiusTopLeft { get; init; }
    public double? CornerRadiusTopRight { get; init; }
    public double? CornerRadiusBottomLeft { get; init; }
    public double? CornerRadiusBottomRight { get; init; }
    public double? Opacity { get; init; }
    public bool? IsVisible { get; init; }

    // Gradient fills
    public ArgbColor? BackgroundGradientStart { get; init; }
    /// <summary>
    /// Both gradient end points can be token-resolved independently, so one end can follow the
    /// theme while the other stays fixed.
    /// </summary>
    public ArgbColor? BackgroundGradientEnd { get; init; }
    /// <summary>
    /// Angles are never touched by theme resolution.
    /// </summary>
    public double? BackgroundGradientAngle { get; init; }
    public string? BackgroundImageKey { get; init; }

    // Gradient stroke
    public ArgbColor? BorderGradientStart { get; init; }
    public ArgbColor? BorderGradientEnd { get; init; }
    public double? BorderGradientAngle { get; init; }

    // Header bar
    public bool? ShowHeaderBar { get; init; }
    public ArgbColor? HeaderBackgroundColor { get; init; }
    public ArgbColor? HeaderForegroundColor { get; init; }
    public double? HeaderHeight { get; init; }

    // Bar / progress colors
    public ArgbColor? BarFillColor { get; init; }
    public ArgbColor? BarBackgroundColor { get; init; }
    public ArgbColor? MarkerColor { get; init; }
    public double? BarHeight { get; init; }
    public double? BarCornerRadius { get; init; }
    public double? MarkerThickness { get; init; }

    // Trace
    public double? TraceStrokeWidth { get; init; }

    // Gauge / sector arc
    public double? GaugeStartAngle { get; init; }
    public double? GaugeSweepAngle { get; init; }
    public double? GaugeThickness { get; init; }

    // Gear visuals
    public double? IconSize { get; init; }
    /// <summary>
    /// This string map is not run through theme resolution, unlike ThemeColorTokens.
    /// </summary>
    public IReadOnlyDictionary<string, string>? IconMap { get; init; }
    public string? IconPathOverride { get; init; }

    // Separator
    public double? SeparatorThickness { get; init; }

    // Button
    public ArgbColor? ButtonBorderColor { get; init; }
    public double? ButtonCornerRadius { get; init; }

    // Slider
    public ArgbColor? SliderThumbColor { get; init; }
    public double? SliderThumbSize { get; init; }

    public BlendMode? BlendMode { get; init; }
    /// <summary>
    /// Rewritten by ResolveShadow only when its Color begins with '@'.
    /// </summary>
    public ComponentShadow? Shadow { get; init; }
    /// <summary>
    /// Rewritten by ResolveGlow only when its Color begins with '@'.
    /// </summary>
    public ComponentGlow? Glow { get; init; }
    public IReadOnlyDictionary<string, string>? GearPaths { get; init; }
    public bool? ShowLabel { get; init; }
    public string? CustomLabel { get; init; }
    public int? DecimalPlaces { get; init; }
    public bool? ShowUnit { get; init; }
}
