using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Components;
using SimOs.Resources.Strings;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableComponentStyleOverrides : TrackableObject
{
    /// <summary>
    /// Lookup table for FontWeightName in both directions, searched linearly in this order. Weights
    /// that are not listed, such as 200 or 800, have no name and are shown as plain numbers.
    /// </summary>
    private static readonly (int Value, string Name)[] FontWeightPresets =
    [
        (100, CommonStrings.DashboardDesigner_FontWeight_Thin),
        (300, CommonStrings.DashboardDesigner_FontWeight_Light),
        (400, CommonStrings.DashboardDesigner_FontWeight_Regular),
        (500, CommonStrings.DashboardDesigner_FontWeight_Medium),
        (600, CommonStrings.DashboardDesigner_FontWeight_SemiBold),
        (700, CommonStrings.DashboardDesigner_FontWeight_Bold),
        (900, CommonStrings.DashboardDesigner_FontWeight_Black)
    ];

    /// <summary>
    /// Built once when the type initializes, in the same order as FontWeightPresets. Index i here
    /// matches preset i.
    /// </summary>
    public static IReadOnlyList<string> FontWeightNames { get; } = FontWeightPresets.Select(p => p.Name).ToArray();

    /// <summary>
    /// Computed from FontWeight and has no backing field of its own. Its change notification comes
    /// from the attribute on _fontWeight.
    /// </summary>
    public string FontWeightName
    {
        get
        {
            // An unset weight shows as an empty string rather than a number.
            if (FontWeight is not { } v) return string.Empty;
            // The first preset whose value matches wins. For example, FontWeight 600 returns the
            // SemiBold name.
            foreach (var (value, name) in FontWeightPresets)
            {
                if (value == v) return name;
            }

            // For a weight with no preset, such as 650, this returns "650". Invariant culture
            // keeps the digits the same in every locale.
            return v.ToString(CultureInfo.InvariantCulture);
        }

        set
        {
            // A null value is treated as empty text. Surrounding whitespace is removed before
            // matching, so " 700 " and "Bold " are both accepted.
            var raw = (value ?? string.Empty).Trim();
            foreach (var (fw, name) in FontWeightPresets)
            {
                // Names are compared case-insensitively against the localized preset names, so
                // typing a name in any casing selects that preset's weight.
                if (string.Equals(raw, name, StringComparison.OrdinalIgnoreCase))
                {
                    FontWeight = fw;
                    return;
                }
            }

            // A numeric entry is stored exactly as parsed, with no snapping to a preset. For
            // example, "650" sets 650, and reading it back gives "650". Empty or unparseable text
            // leaves FontWeight unchanged, so clearing the text does not reset it to null.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                FontWeight = parsed;
            }
        }
    }

    [ObservableProperty]
    private Dictionary<string, string>? _themeColorTokens;

    [ObservableProperty]
    private Color? _backgroundColor;

    [ObservableProperty]
    private Color? _foregroundColor;

    [ObservableProperty]
    private Color? _textColor;

    [ObservableProperty]
    private Color? _accentColor;

    [ObservableProperty]
    private Color? _labelColor;

    [ObservableProperty]
    private Color? _borderColor;

    /// <summary>
    /// FontSize, FontSizeMode and FontSizeUnit are stored and copied independently of each other.
    /// Nothing here checks that they are set together.
    /// </summary>
    [ObservableProperty]
    private double? _fontSize;

    [ObservableProperty]
    private FontSizeMode? _fontSizeMode;

    [ObservableProperty]
    private ComponentLengthUnit? _fontSizeUnit;

    /// <summary>
    /// Without this attribute, anything bound to FontWeightName would not refresh when FontWeight
    /// changes through its own setter, FromDomain or the FontWeightName setter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontWeightName))]
    private int? _fontWeight;

    [ObservableProperty]
    private bool? _tabularNums;

    [ObservableProperty]
    private bool? _isLabel;

    [ObservableProperty]
    private string? _fontFamily;

    [ObservableProperty]
    private FontRenderMode? _fontRenderMode;

    [ObservableProperty]
    private string? _svgFontId;

    [ObservableProperty]
    private HorizontalContentAlignment? _horizontalAlignment;

    [ObservableProperty]
    private VerticalContentAlignment? _verticalAlignment;

    /// <summary>
    /// The uniform Padding and the four per-side values are separate properties and are all copied
    /// as they are. This class decides nothing about which one takes precedence.
    /// </summary>
    [ObservableProperty]
    private double? _padding;

    [ObservableProperty]
    private double? _paddingTop;

    [ObservableProperty]
    private double? _paddingBottom;

    [ObservableProperty]
    private double? _paddingLeft;

    [ObservableProperty]
    private double? _paddingRight;

    /// <summary>
    /// Each margin side has its own nullable unit, so a side's value and its unit can be set or
    /// left null independently.
    /// </summary>
    [ObservableProperty]
    private double? _marginTop;

    [ObservableProperty]
    private ComponentLengthUnit? _marginTopUnit;

    [ObservableProperty]
    private double? _marginBottom;

    [ObservableProperty]
    private ComponentLengthUnit? _marginBottomUnit;

    [ObservableProperty]
    private double? _marginLeft;

    [ObservableProperty]
    private ComponentLengthUnit? _marginLeftUnit;

    [ObservableProperty]
    private double? _marginRight;

    [ObservableProperty]
    private ComponentLengthUnit? _marginRightUnit;

    [ObservableProperty]
    private double? _borderThickness;

    /// <summary>
    /// The uniform CornerRadius and the per-corner radii are carried side by side, just like
    /// padding.
    /// </summary>
    [ObservableProperty]
    private double? _cornerRadius;

    [ObservableProperty]
    private double? _cornerRadiusTopLeft;

    [ObservableProperty]
    private double? _cornerRadiusTopRight;

    [ObservableProperty]
    private double? _cornerRadiusBottomLeft;

    [ObservableProperty]
    private double? _cornerRadiusBottomRight;

    [ObservableProperty]
    private double? _opacity;

    /// <summary>
    /// The start color, end color and angle of each gradient are separate nullable values. A
    /// gradient can therefore be partly set, and it is copied in that partial state.
    /// </summary>
    [ObservableProperty]
    private Color? _backgroundGradientStart;

    [ObservableProperty]
    private Color? _backgroundGradientEnd;

    [ObservableProperty]
    private double? _backgroundGradientAngle;

    [ObservableProperty]
    private string? _backgroundImageKey;

    [ObservableProperty]
    private Color? _borderGradientStart;

    [ObservableProperty]
    private Color? _borderGradientEnd;

    [ObservableProperty]
    private double? _borderGradientAngle;

    [ObservableProperty]
    private bool? _showHeaderBar;

    [ObservableProperty]
    private Color? _headerBackgroundColor;

    [ObservableProperty]
    private Color? _headerForegroundColor;

    [ObservableProperty]
    private double? _headerHeight;

    [ObservableProperty]
    private Color? _barFillColor;

    [ObservableProperty]
    private Color? _barBackgroundColor;

    [ObservableProperty]
    private Color? _markerColor;

    [ObservableProperty]
    private double? _barHeight;

    [ObservableProperty]
    private double? _barCornerRadius;

    [ObservableProperty]
    private double? _markerThickness;

    [ObservableProperty]
    private double? _traceStrokeWidth;

    [ObservableProperty]
    private double? _gaugeStartAngle;

    [ObservableProperty]
    private double? _gaugeSweepAngle;

    [ObservableProperty]
    private double? _gaugeThickness;

    [ObservableProperty]
    private double? _iconSize;

    /// <summary>
    /// The keys and values are copied as strings without any checking. Like the other dictionaries,
    /// it is cloned at both conversion boundaries.
    /// </summary>
    [ObservableProperty]
    private Dictionary<string, string>? _iconMap;

    [ObservableProperty]
    private string? _iconPathOverride;

    [ObservableProperty]
    private double? _separatorThickness;

    [ObservableProperty]
    private Color? _buttonBorderColor;

    [ObservableProperty]
    private double? _buttonCornerRadius;

    [ObservableProperty]
    private Color? _sliderThumbColor;

    [ObservableProperty]
    private double? _sliderThumbSize;

    [ObservableProperty]
    private BlendMode? _blendMode;

    [ObservableProperty]
    private bool? _hasShadow;

    [ObservableProperty]
    private double? _shadowOffsetX;

    [ObservableProperty]
    private double? _shadowOffsetY;

    [ObservableProperty]
    private double? _shadowBlurRadius;

    /// <summary>
    /// Kept as a string rather than a Color, so it passes through both conversions without
    /// ToMediaColor or ToArgbColor.
    /// </summary>
    [ObservableProperty]
    private string? _shadowColor;

    [ObservableProperty]
    private double? _shadowOpacity;

    [ObservableProperty]
    private bool? _hasGlow;

    [ObservableProperty]
    private double? _glowBlurRadius;

    [ObservableProperty]
    private string? _glowColor;

    [ObservableProperty]
    private double? _glowOpacity;

    /// <summary>
    /// This is cloned the same way as ThemeColorTokens and IconMap.
    /// </summary>
    [ObservableProperty]
    private Dictionary<string, string>? _gearPaths;

    [ObservableProperty]
    private bool? _showLabel;

    [ObservableProperty]
    private string? _customLabel;

    /// <summary>
    /// This value is copied as is, with no range check in this class.
    /// </summary>
    [ObservableProperty]
    private int? _decimalPlaces;

    [ObservableProperty]
    private bool? _showUnit;

    /// <summary>
    /// Each value is assigned through its generated property, so FontWeight also raises the
    /// FontWeightName notification. Nested Shadow and Glow records are flattened into the flag plus
    /// field properties.
    /// </summary>
    public static EditableComponentStyleOverrides FromDomain(ComponentStyleOverrides domain)
    {
        // ThemeColorTokens is set in the initializer and every other property is set afterwards.
        // Both paths go through the same generated setters.
        var editable = new EditableComponentStyleOverrides
        {
            ThemeColorTokens = domain.ThemeColorTokens == null ? null : new Dictionary<string, string>(domain.ThemeColorTokens)
        };
        // ToMediaColor is applied to each nullable domain color, so an unset domain color stays
        // null here.
        editable.BackgroundColor = domain.BackgroundColor.ToMediaColor();
        editable.ForegroundColor = domain.ForegroundColor.ToMediaColor();
        editable.TextColor = domain.TextColor.ToMediaColor();
        editable.AccentColor = domain.AccentColor.ToMediaColor();
        editable.LabelColor = domain.LabelColor.ToMediaColor();
        editable.BorderColor = domain.BorderColor.ToMediaColor();
        editable.FontSize = domain.FontSize;
        editable.FontSizeMode = domain.FontSizeMode;
        editable.FontSizeUnit = domain.FontSizeUnit;
        editable.FontWeight = domain.FontWeight;
        editable.TabularNums = domain.TabularNums;
        editable.IsLabel = domain.IsLabel;
        editable.FontFamily = domain.FontFamily;
        editable.FontRenderMode = domain.FontRenderMode;
        editable.SvgFontId = domain.SvgFontId;
        editable.HorizontalAlignment = domain.HorizontalAlignment;
        editable.VerticalAlignment = domain.VerticalAlignment;
        editable.Padding = domain.Padding;
        editable.PaddingTop = domain.PaddingTop;
        editable.PaddingBottom = domain.PaddingBottom;
        editable.PaddingLeft = domain.PaddingLeft;
        editable.PaddingRight = domain.PaddingRight;
        editable.MarginTop = domain.MarginTop;
        editable.MarginTopUnit = domain.MarginTopUnit;
        editable.MarginBottom = domain.MarginBottom;
        editable.MarginBottomUnit = domain.MarginBottomUnit;
        editable.MarginLeft = domain.MarginLeft;
        editable.MarginLeftUnit = domain.MarginLeftUnit;
        editable.MarginRight = domain.MarginRight;
        editable.MarginRightUnit = domain.MarginRightUnit;
        editable.BorderThickness = domain.BorderThickness;
        editable.CornerRadius = domain.CornerRadius;
        editable.CornerRadiusTopLeft = domain.CornerRadiusTopLeft;
        editable.CornerRadiusTopRight = domain.CornerRadiusTopRight;
        editable.CornerRadiusBottomLeft = domain.CornerRadiusBottomLeft;
        editable.CornerRadiusBottomRight = domain.CornerRadiusBottomRight;
        editable.Opacity = domain.Opacity;
        editable.BackgroundGradientStart = domain.BackgroundGradientStart.ToMediaColor();
        editable.BackgroundGradientEnd = domain.BackgroundGradientEnd.ToMediaColor();
        editable.BackgroundGradientAngle = domain.BackgroundGradientAngle;
        editable.BackgroundImageKey = domain.BackgroundImageKey;
        editable.BorderGradientStart = domain.BorderGradientStart.ToMediaColor();
        editable.BorderGradientEnd = domain.BorderGradientEnd.ToMediaColor();
        editable.BorderGradientAngle = domain.BorderGradientAngle;
        editable.ShowHeaderBar = domain.ShowHeaderBar;
        editable.HeaderBackgroundColor = domain.HeaderBackgroundColor.ToMediaColor();
        editable.HeaderForegroundColor = domain.HeaderForegroundColor.ToMediaColor();
        editable.HeaderHeight = domain.HeaderHeight;
        editable.BarFillColor = domain.BarFillColor.ToMediaColor();
        editable.BarBackgroundColor = domain.BarBackgroundColor.ToMediaColor();
        editable.MarkerColor = domain.MarkerColor.ToMediaColor();
        editable.BarHeight = domain.BarHeight;
        editable.BarCornerRadius = domain.BarCornerRadius;
        editable.MarkerThickness = domain.MarkerThickness;
        editable.TraceStrokeWidth = domain.TraceStrokeWidth;
        editable.GaugeStartAngle = domain.GaugeStartAngle;
        editable.GaugeSweepAngle = domain.GaugeSweepAngle;
        editable.GaugeThickness = domain.GaugeThickness;
        editable.IconSize = domain.IconSize;
        editable.IconMap = domain.IconMap == null ? null : new Dictionary<string, string>(domain.IconMap);
        editable.IconPathOverride = domain.IconPathOverride;
        editable.SeparatorThickness = domain.SeparatorThickness;
        editable.ButtonBorderColor = domain.ButtonBorderColor.ToMediaColor();
        editable.ButtonCornerRadius = domain.ButtonCornerRadius;
        editable.SliderThumbColor = domain.SliderThumbColor.ToMediaColor();
        editable.SliderThumbSize = domain.SliderThumbSize;
        editable.BlendMode = domain.BlendMode;
        // The flag becomes null rather than false when there is no shadow. A round trip without a
        // shadow therefore leaves HasShadow null and Shadow null again.
        editable.HasShadow = domain.Shadow != null ? true : null;
        editable.ShadowOffsetX = domain.Shadow?.OffsetX;
        editable.ShadowOffsetY = domain.Shadow?.OffsetY;
        editable.ShadowBlurRadius = domain.Shadow?.BlurRadius;
        editable.ShadowColor = domain.Shadow?.Color;
        editable.ShadowOpacity = domain.Shadow?.Opacity;
        // Glow is flattened the same way as Shadow: the flag is true or null, and the fields are
        // null when the domain has no glow.
        editable.HasGlow = domain.Glow != null ? true : null;
        editable.GlowBlurRadius = domain.Glow?.BlurRadius;
        editable.GlowColor = domain.Glow?.Color;
        editable.GlowOpacity = domain.Glow?.Opacity;
        // This is cloned so that later edits and the domain object stay independent.
        editable.GearPaths = domain.GearPaths == null ? null : new Dictionary<string, string>(domain.GearPaths);
        editable.ShowLabel = domain.ShowLabel;
        editable.CustomLabel = domain.CustomLabel;
        editable.DecimalPlaces = domain.DecimalPlaces;
        editable.ShowUnit = domain.ShowUnit;
        return editable;
    }

    public ComponentStyleOverrides ToDomain()
    {
        // The shadow and glow defaults apply only to fields left null while the flag is true. For
        // example, HasShadow true with only ShadowBlurRadius 10 gives OffsetX 0, OffsetY 2.0,
        // BlurRadius 10, Color "#80000000" and Opacity 0.5. HasGlow true with nothing else set
        // gives BlurRadius 7.0, Color "#FFFFFFFF" and Opacity 0.65.
        return new ComponentStyleOverrides
        {
            ThemeColorTokens = ThemeColorTokens == null ? null : new Dictionary<string, string>(ThemeColorTokens),
            BackgroundColor = BackgroundColor.ToArgbColor(),
            ForegroundColor = ForegroundColor.ToArgbColor(),
            TextColor = TextColor.ToArgbColor(),
            AccentColor = AccentColor.ToArgbColor(),
            LabelColor = LabelColor.ToArgbColor(),
            BorderColor = BorderColor.ToArgbColor(),
            FontSize = FontSize,
            FontSizeMode = FontSizeMode,
            FontSizeUnit = FontSizeUnit,
            FontWeight = FontWeight,
            TabularNums = TabularNums,
            IsLabel = IsLabel,
            FontFamily = FontFamily,
            FontRenderMode = FontRenderMode,
            SvgFontId = SvgFontId,
            HorizontalAlignment = HorizontalAlignment,
            VerticalAlignment = VerticalAlignment,
            Padding = Padding,
            PaddingTop = PaddingTop,
            PaddingBottom = PaddingBottom,
            PaddingLeft = PaddingLeft,
            PaddingRight = PaddingRight,
            MarginTop = MarginTop,
            MarginTopUnit = MarginTopUnit,
            MarginBottom = MarginBottom,
            MarginBottomUnit = MarginBottomUnit,
            MarginLeft = MarginLeft,
            MarginLeftUnit = MarginLeftUnit,
            MarginRight = MarginRight,
            MarginRightUnit = MarginRightUnit,
            BorderThickness = BorderThickness,
            CornerRadius = CornerRadius,
            CornerRadiusTopLeft = CornerRadiusTopLeft,
            CornerRadiusTopRight = CornerRadiusTopRight,
            CornerRadiusBottomLeft = CornerRadiusBottomLeft,
            CornerRadiusBottomRight = CornerRadiusBottomRight,
            Opacity = Opacity,
            BackgroundGradientStart = BackgroundGradientStart.ToArgbColor(),
            BackgroundGradientEnd = BackgroundGradientEnd.ToArgbColor(),
            BackgroundGradientAngle = BackgroundGradientAngle,
            BackgroundImageKey = BackgroundImageKey,
            BorderGradientStart = BorderGradientStart.ToArgbColor(),
            BorderGradientEnd = BorderGradientEnd.ToArgbColor(),
            BorderGradientAngle = BorderGradientAngle,
            ShowHeaderBar = ShowHeaderBar,
            HeaderBackgroundColor = HeaderBackgroundColor.ToArgbColor(),
            HeaderForegroundColor = HeaderForegroundColor.ToArgbColor(),
            HeaderHeight = HeaderHeight,
            BarFillColor = BarFillColor.ToArgbColor(),
            BarBackgroundColor = BarBackgroundColor.ToArgbColor(),
            MarkerColor = MarkerColor.ToArgbColor(),
            BarHeight = BarHeight,
            BarCornerRadius = BarCornerRadius,
            MarkerThickness = MarkerThickness,
            TraceStrokeWidth = TraceStrokeWidth,
            GaugeStartAngle = GaugeStartAngle,
            GaugeSweepAngle = GaugeSweepAngle,
            GaugeThickness = GaugeThickness,
            IconSize = IconSize,
            IconMap = IconMap == null ? null : new Dictionary<string, string>(IconMap),
            IconPathOverride = IconPathOverride,
            SeparatorThickness = SeparatorThickness,
            ButtonBorderColor = ButtonBorderColor.ToArgbColor(),
            ButtonCornerRadius = ButtonCornerRadius,
            SliderThumbColor = SliderThumbColor.ToArgbColor(),
            SliderThumbSize = SliderThumbSize,
            BlendMode = BlendMode,
            Shadow = HasShadow == true ? new ComponentShadow
            {
                OffsetX = ShadowOffsetX ?? 0,
                OffsetY = ShadowOffsetY ?? 2.0,
                BlurRadius = ShadowBlurRadius ?? 4.0,
                Color = ShadowColor ?? "#80000000",
                Opacity = ShadowOpacity ?? 0.5
            } : null,
            Glow = HasGlow == true ? new ComponentGlow
            {
                BlurRadius = GlowBlurRadius ?? 7.0,
                Color = GlowColor ?? "#FFFFFFFF",
                Opacity = GlowOpacity ?? 0.65
            } : null,
            GearPaths = GearPaths == null ? null : new Dictionary<string, string>(GearPaths),
            ShowLabel = ShowLabel,
            CustomLabel = CustomLabel,
            DecimalPlaces = DecimalPlaces,
            ShowUnit = ShowUnit
        };
    }
}
