/*
 * Holds every style value a Skia component renderer reads, resolved from a dashboard theme plus
 * optional per-component overrides. FromTheme builds a baseline in which colors, font family,
 * corner radius and border thickness come from the theme and the rest get fixed defaults. Cascade
 * then layers a ComponentStyleOverrides onto any resolved instance and keeps the existing value
 * wherever an override property is null. Because the type is a readonly record struct, Cascade
 * returns a modified copy and never changes the receiver, so one baseline can be reused for many
 * components and cascades can be chained, with later overrides winning.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;
using System;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// All style-relevant property values the renderer needs for a component, with theme defaults
/// already applied. Cascade order: component-side override → theme default.
/// </summary>
public readonly record struct ResolvedComponentStyle
{
    // ── Color properties ────────────────────────────────────────

    public SKColor Background { get; init; }
    public SKColor Foreground { get; init; }
    /// <summary>
    /// FromTheme never assigns TextColor, so it stays default(SKColor), the same value as
    /// SKColor.Empty, until an override supplies TextColor.
    /// </summary>
    public SKColor TextColor { get; init; }
    public SKColor Accent { get; init; }
    public SKColor Label { get; init; }
    public SKColor Border { get; init; }
    /// <summary>
    /// FromTheme seeds BarFill from the theme's AccentColor rather than from the Accent property,
    /// so an AccentColor override in Cascade changes Accent but leaves BarFill at the theme accent.
    /// </summary>
    public SKColor BarFill { get; init; }
    public SKColor BarBackground { get; init; }
    public SKColor Marker { get; init; }

    // ── Gradients (Empty when override unset) ───────────────────

    public SKColor BackgroundGradientStart { get; init; }
    /// <summary>
    /// Start, end and angle are cascaded independently, so a single override can set one gradient
    /// end while the other stays SKColor.Empty; FromTheme leaves both angles at 0.
    /// </summary>
    public SKColor BackgroundGradientEnd { get; init; }
    public float BackgroundGradientAngle { get; init; }
    public SKColor BorderGradientStart { get; init; }
    public SKColor BorderGradientEnd { get; init; }
    public float BorderGradientAngle { get; init; }

    // ── Header bar ──────────────────────────────────────────────

    public bool ShowHeaderBar { get; init; }
    /// <summary>
    /// FromTheme does not assign ShowHeaderBar or HeaderHeight, so the header starts hidden with
    /// height 0 and Empty colors until overrides set them.
    /// </summary>
    public SKColor HeaderBackground { get; init; }
    public SKColor HeaderForeground { get; init; }
    public float HeaderHeight { get; init; }

    // ── Button ──────────────────────────────────────────────────

    public SKColor ButtonBorder { get; init; }

    // ── Slider / kit color slots ────────────────────────────────

    public SKColor SliderThumb { get; init; }

    // ── Label customization ─────────────────────────────────────

    public string? CustomLabel { get; init; }

    // ── Typography ──────────────────────────────────────────────

    public float FontSize { get; init; }
    public string? FontFamily { get; init; }
    /// <summary>
    /// Cascade clamps an override weight into 100 to 900, so 950 becomes 900 and 50 becomes 100;
    /// the theme baseline is 400.
    /// </summary>
    public int FontWeight { get; init; }
    public bool TabularNums { get; init; }
    public bool IsLabel { get; init; }
    public FontSizeMode FontSizeMode { get; init; }
    /// <summary>
    /// Changes only when the override also sets FontSize; then a null FontSizeUnit yields the
    /// enum's zero value, not the previously resolved unit.
    /// </summary>
    public ComponentLengthUnit FontSizeUnit { get; init; }
    public bool ShowUnit { get; init; }

    // Font render mode + svg font id, taken from the component override
    public FontRenderMode FontRenderMode { get; init; }
    /// <summary>
    /// Neither value is set by FromTheme, so FontRenderMode holds its enum's zero value and
    /// SvgFontId is null until an override provides them.
    /// </summary>
    public string? SvgFontId { get; init; }

    // ── Alignment ───────────────────────────────────────────────

    public HorizontalContentAlignment HAlign { get; init; }
    public VerticalContentAlignment VAlign { get; init; }

    // ── Shape ───────────────────────────────────────────────────

    public float CornerRadius { get; init; }
    /// <summary>
    /// Each corner resolves in this order: its own override, else the uniform CornerRadius
    /// override, else its current value. With overrides CornerRadius 8 and CornerRadiusTopLeft 2,
    /// top-left becomes 2 and the other three corners become 8.
    /// </summary>
    public float CornerRadiusTopLeft { get; init; }
    public float CornerRadiusTopRight { get; init; }
    public float CornerRadiusBottomRight { get; init; }
    public float CornerRadiusBottomLeft { get; init; }
    /// <summary>
    /// Cast from the theme's PodBorderThickness in FromTheme and replaced only by a non-null
    /// BorderThickness override.
    /// </summary>
    public float BorderThickness { get; init; }

    // ── Opacity / compositing ───────────────────────────────────

    public float Opacity { get; init; }
    /// <summary>
    /// Baseline opacity is 1, and Cascade copies an override value as given without clamping it.
    /// </summary>
    public BlendMode BlendMode { get; init; }
    /// <summary>
    /// Shadow and Glow are replaced as whole objects when the override is non-null; their members
    /// are not merged with the current ones.
    /// </summary>
    public ComponentShadow? Shadow { get; init; }
    public ComponentGlow? Glow { get; init; }

    // ── Icon ────────────────────────────────────────────────────

    /// <summary>
    /// Component-side icon path override (<see cref="ComponentStyleOverrides.IconPathOverride"/>).
    /// </summary>
    public string? IconPathOverride { get; init; }

    // ── Inner-geometry knobs (component-specific, fixed default fallback) ──

    public float BarHeight { get; init; }
    /// <summary>
    /// These geometry defaults (bar height 12, bar corner radius 4, marker thickness 2, trace width
    /// 2) are fixed numbers and do not depend on the theme.
    /// </summary>
    public float BarCornerRadius { get; init; }
    public float MarkerThickness { get; init; }
    public float TraceStrokeWidth { get; init; }

    // ── Factory / cascade ───────────────────────────────────────

    /// <summary>
    /// Builds the theme-only baseline: colors, font family, corner radius and border thickness
    /// come from the <see cref="DashboardTheme"/>; everything else gets a fixed default.
    /// </summary>
    public static ResolvedComponentStyle FromTheme(DashboardTheme theme)
    {
        // Theme sizes are cast to float, and all five corner radius properties start equal to
        // PodCornerRadius so later per-corner overrides have a uniform base.
        return new ResolvedComponentStyle
        {
            Background = theme.PodBackgroundColor.ToSkColor(),
            Foreground = theme.ForegroundColor.ToSkColor(),
            Accent = theme.AccentColor.ToSkColor(),
            Label = theme.LabelColor.ToSkColor(),
            Border = theme.PodBorderColor.ToSkColor(),
            BarFill = theme.AccentColor.ToSkColor(),
            BarBackground = new SKColor(40, 40, 40),
            Marker = SKColors.White,
            BackgroundGradientStart = SKColor.Empty,
            BackgroundGradientEnd = SKColor.Empty,
            BorderGradientStart = SKColor.Empty,
            BorderGradientEnd = SKColor.Empty,
            HeaderBackground = SKColor.Empty,
            HeaderForeground = SKColor.Empty,
            ButtonBorder = SKColor.Empty,
            SliderThumb = SKColor.Empty,
            CustomLabel = null,

            FontSize = 14f,
            FontFamily = theme.PrimaryFontFamily,
            FontWeight = 400,
            TabularNums = false,
            IsLabel = false,
            FontSizeMode = FontSizeMode.Fixed,
            FontSizeUnit = ComponentLengthUnit.Pixels,
            ShowUnit = false,

            HAlign = HorizontalContentAlignment.Stretch,
            VAlign = VerticalContentAlignment.Stretch,

            CornerRadius = (float)theme.PodCornerRadius,
            CornerRadiusTopLeft = (float)theme.PodCornerRadius,
            CornerRadiusTopRight = (float)theme.PodCornerRadius,
            CornerRadiusBottomRight = (float)theme.PodCornerRadius,
            CornerRadiusBottomLeft = (float)theme.PodCornerRadius,
            BorderThickness = (float)theme.PodBorderThickness,

            Opacity = 1f,
            BlendMode = BlendMode.Normal,
            Shadow = null,
            Glow = null,

            BarHeight = 12f,
            BarCornerRadius = 4f,
            MarkerThickness = 2f,
            TraceStrokeWidth = 2f,
        };
    }

    /// <summary>
    /// Applies <paramref name="overrides"/> on top of the current resolved values, falling
    /// back to this instance's existing values for any property the overrides leave null,
    /// so the renderer body can read .FontSize / .Foreground / etc. directly.
    /// </summary>
    public ResolvedComponentStyle Cascade(ComponentStyleOverrides? overrides)
    {
        // A null override set means nothing to layer, so the current values pass through
        // unchanged.
        if (overrides is null)
        {
            return this;
        }

        // The with-expression copies this instance and reassigns every property, each through a
        // null-coalescing fallback to its current value. A null override therefore cannot clear a
        // value that an earlier cascade set, such as CustomLabel or IconPathOverride.
        return this with
        {
            Background = overrides.BackgroundColor?.ToSkColor() ?? Background,
            Foreground = overrides.ForegroundColor?.ToSkColor() ?? Foreground,
            TextColor = overrides.TextColor?.ToSkColor() ?? TextColor,
            Accent = overrides.AccentColor?.ToSkColor() ?? Accent,
            Label = overrides.LabelColor?.ToSkColor() ?? Label,
            Border = overrides.BorderColor?.ToSkColor() ?? Border,

            FontSize = (float?)overrides.FontSize ?? FontSize,
            FontSizeUnit = overrides.FontSize.HasValue ? overrides.FontSizeUnit.GetValueOrDefault() : FontSizeUnit,
            FontWeight = overrides.FontWeight is int weight ? Math.Clamp(weight, 100, 900) : FontWeight,
            TabularNums = overrides.TabularNums ?? TabularNums,
            IsLabel = overrides.IsLabel ?? IsLabel,
            FontSizeMode = overrides.FontSizeMode ?? FontSizeMode,
            ShowUnit = overrides.ShowUnit ?? ShowUnit,
            FontFamily = overrides.FontFamily ?? FontFamily,
            FontRenderMode = overrides.FontRenderMode ?? FontRenderMode,
            SvgFontId = overrides.SvgFontId ?? SvgFontId,

            HAlign = overrides.HorizontalAlignment ?? HAlign,
            VAlign = overrides.VerticalAlignment ?? VAlign,

            CornerRadius = (float?)overrides.CornerRadius ?? CornerRadius,
            CornerRadiusTopLeft = (float?)(overrides.CornerRadiusTopLeft ?? overrides.CornerRadius) ?? CornerRadiusTopLeft,
            CornerRadiusTopRight = (float?)(overrides.CornerRadiusTopRight ?? overrides.CornerRadius) ?? CornerRadiusTopRight,
            CornerRadiusBottomRight = (float?)(overrides.CornerRadiusBottomRight ?? overrides.CornerRadius) ?? CornerRadiusBottomRight,
            CornerRadiusBottomLeft = (float?)(overrides.CornerRadiusBottomLeft ?? overrides.CornerRadius) ?? CornerRadiusBottomLeft,
            BorderThickness = (float?)overrides.BorderThickness ?? BorderThickness,

            Opacity = (float?)overrides.Opacity ?? Opacity,
            BlendMode = overrides.BlendMode ?? BlendMode,
            Shadow = overrides.Shadow ?? Shadow,
            Glow = overrides.Glow ?? Glow,

            BarFill = overrides.BarFillColor?.ToSkColor() ?? BarFill,
            BarBackground = overrides.BarBackgroundColor?.ToSkColor() ?? BarBackground,
            Marker = overrides.MarkerColor?.ToSkColor() ?? Marker,
            BackgroundGradientStart = overrides.BackgroundGradientStart?.ToSkColor() ?? BackgroundGradientStart,
            BackgroundGradientEnd = overrides.BackgroundGradientEnd?.ToSkColor() ?? BackgroundGradientEnd,
            BackgroundGradientAngle = (float?)overrides.BackgroundGradientAngle ?? BackgroundGradientAngle,
            BorderGradientStart = overrides.BorderGradientStart?.ToSkColor() ?? BorderGradientStart,
            BorderGradientEnd = overrides.BorderGradientEnd?.ToSkColor() ?? BorderGradientEnd,
            BorderGradientAngle = (float?)overrides.BorderGradientAngle ?? BorderGradientAngle,
            ShowHeaderBar = overrides.ShowHeaderBar ?? ShowHeaderBar,
            HeaderBackground = overrides.HeaderBackgroundColor?.ToSkColor() ?? HeaderBackground,
            HeaderForeground = overrides.HeaderForegroundColor?.ToSkColor() ?? HeaderForeground,
            HeaderHeight = (float?)overrides.HeaderHeight ?? HeaderHeight,
            ButtonBorder = overrides.ButtonBorderColor?.ToSkColor() ?? ButtonBorder,
            SliderThumb = overrides.SliderThumbColor?.ToSkColor() ?? SliderThumb,
            CustomLabel = overrides.CustomLabel ?? CustomLabel,

            BarHeight = (float?)overrides.BarHeight ?? BarHeight,
            BarCornerRadius = (float?)overrides.BarCornerRadius ?? BarCornerRadius,
            MarkerThickness = (float?)overrides.MarkerThickness ?? MarkerThickness,
            TraceStrokeWidth = (float?)overrides.TraceStrokeWidth ?? TraceStrokeWidth,

            IconPathOverride = overrides.IconPathOverride ?? IconPathOverride,
        };
    }
}
