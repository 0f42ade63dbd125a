using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Editor-side style overrides. Uses WPF Color for direct UI binding, mirrors PodStyleOverrides.
/// </summary>
public partial class EditablePodStyleOverrides : TrackableObject
{
    // Colors
    [ObservableProperty]
    public partial Color? BackgroundColor { get; set; }

    [ObservableProperty]
    public partial Color? ForegroundColor { get; set; }

    [ObservableProperty]
    public partial Color? AccentColor { get; set; }

    [ObservableProperty]
    public partial Color? LabelColor { get; set; }

    // Typography
    [ObservableProperty]
    public partial double? FontSizeMultiplier { get; set; }

    /// <summary>
    /// The font size multipliers are copied unchanged in both directions with no range check here,
    /// so a zero or negative multiplier reaches the domain model exactly as entered.
    /// </summary>
    [ObservableProperty]
    public partial double? LabelFontSizeMultiplier { get; set; }

    [ObservableProperty]
    public partial double? ValueFontSizeMultiplier { get; set; }

    // Layout
    [ObservableProperty]
    public partial double? CornerRadius { get; set; }

    [ObservableProperty]
    public partial double? Padding { get; set; }

    /// <summary>
    /// The per-side paddings sit beside the uniform Padding. This type carries all five
    /// independently and picks no winner between them when both are set.
    /// </summary>
    [ObservableProperty]
    public partial double? PaddingTop { get; set; }

    [ObservableProperty]
    public partial double? PaddingBottom { get; set; }

    [ObservableProperty]
    public partial double? PaddingLeft { get; set; }

    [ObservableProperty]
    public partial double? PaddingRight { get; set; }

    // Label
    [ObservableProperty]
    public partial bool? ShowLabel { get; set; }

    [ObservableProperty]
    public partial string? CustomLabel { get; set; }

    /// <summary>
    /// The alignment is nullable, so an unset alignment stays distinct from every enum member and
    /// is carried through both conversions as null.
    /// </summary>
    [ObservableProperty]
    public partial HorizontalContentAlignment? LabelHorizontalAlignment { get; set; }

    [ObservableProperty]
    public partial VerticalContentAlignment? LabelVerticalAlignment { get; set; }

    /// <summary>
    /// Each margin side is its own nullable value, so setting only LabelMarginTop leaves the other
    /// three sides null.
    /// </summary>
    [ObservableProperty]
    public partial double? LabelMarginTop { get; set; }

    [ObservableProperty]
    public partial double? LabelMarginBottom { get; set; }

    [ObservableProperty]
    public partial double? LabelMarginLeft { get; set; }

    [ObservableProperty]
    public partial double? LabelMarginRight { get; set; }

    // Value
    [ObservableProperty]
    public partial HorizontalContentAlignment? ValueHorizontalAlignment { get; set; }

    [ObservableProperty]
    public partial VerticalContentAlignment? ValueVerticalAlignment { get; set; }

    [ObservableProperty]
    public partial double? ValueMarginTop { get; set; }

    [ObservableProperty]
    public partial double? ValueMarginBottom { get; set; }

    [ObservableProperty]
    public partial double? ValueMarginLeft { get; set; }

    [ObservableProperty]
    public partial double? ValueMarginRight { get; set; }

    /// <summary>
    /// DecimalPlaces is not clamped here. Whatever integer the editor sets, including a negative
    /// one, is written to the domain model.
    /// </summary>
    [ObservableProperty]
    public partial int? DecimalPlaces { get; set; }

    [ObservableProperty]
    public partial bool? ShowUnit { get; set; }

    // Header bar
    [ObservableProperty]
    public partial bool? ShowHeaderBar { get; set; }

    /// <summary>
    /// Header colors are converted like the main colors. They are kept separate from
    /// BackgroundColor and ForegroundColor, so each pair is edited on its own.
    /// </summary>
    [ObservableProperty]
    public partial Color? HeaderBackgroundColor { get; set; }

    [ObservableProperty]
    public partial Color? HeaderForegroundColor { get; set; }

    [ObservableProperty]
    public partial double? HeaderHeight { get; set; }

    // Border
    [ObservableProperty]
    public partial Color? BorderColor { get; set; }

    [ObservableProperty]
    public partial double? BorderThickness { get; set; }

    /// <summary>
    /// A border gradient is described by a start color, an end color and BorderGradientAngle. The
    /// two colors are nullable, but the angle is not.
    /// </summary>
    [ObservableProperty]
    public partial Color? BorderGradientStart { get; set; }

    [ObservableProperty]
    public partial Color? BorderGradientEnd { get; set; }

    [ObservableProperty]
    public partial double BorderGradientAngle { get; set; }

    // Corner radii (supports uniform or per-corner)
    [ObservableProperty]
    public partial double? CornerRadiusTopLeft { get; set; }

    /// <summary>
    /// Per-corner radii live alongside the uniform CornerRadius. All five are copied without being
    /// combined, so either form, or both, can be present at once.
    /// </summary>
    [ObservableProperty]
    public partial double? CornerRadiusTopRight { get; set; }

    [ObservableProperty]
    public partial double? CornerRadiusBottomLeft { get; set; }

    [ObservableProperty]
    public partial double? CornerRadiusBottomRight { get; set; }

    // Background gradient
    [ObservableProperty]
    public partial Color? BackgroundGradientStart { get; set; }

    [ObservableProperty]
    public partial Color? BackgroundGradientEnd { get; set; }

    /// <summary>
    /// This angle is non-nullable, like BorderGradientAngle, so it defaults to 0 rather than null
    /// when no domain value is supplied.
    /// </summary>
    [ObservableProperty]
    public partial double BackgroundGradientAngle { get; set; }

    /// <summary>
    /// The image path is stored as plain text and is not checked for existence or format in either
    /// conversion.
    /// </summary>
    [ObservableProperty]
    public partial string? BackgroundImagePath { get; set; }

    // Custom gear paths
    [ObservableProperty]
    public partial Dictionary<string, string>? GearPaths { get; set; }

    // Conversion to and from domain model
    public static EditablePodStyleOverrides FromDomain(PodStyleOverrides? domain)
    {
        // A missing domain object yields an instance with every nullable property null and both
        // angles 0, so callers never receive null.
        if (domain == null)
            return new EditablePodStyleOverrides();

        // GearPaths is rebuilt with ToDictionary into a new dictionary, so adding or removing
        // entries here leaves the domain object's map unchanged. The copy uses the default string
        // comparer regardless of the source's comparer. A null source map stays null through the
        // null-conditional call.
        return new EditablePodStyleOverrides
        {
            BackgroundColor = domain.BackgroundColor.ToMediaColor(),
            ForegroundColor = domain.ForegroundColor.ToMediaColor(),
            AccentColor = domain.AccentColor.ToMediaColor(),
            LabelColor = domain.LabelColor.ToMediaColor(),

            FontSizeMultiplier = domain.FontSizeMultiplier,
            LabelFontSizeMultiplier = domain.LabelFontSizeMultiplier,
            ValueFontSizeMultiplier = domain.ValueFontSizeMultiplier,
            CornerRadius = domain.CornerRadius,
            Padding = domain.Padding,
            PaddingTop = domain.PaddingTop,
            PaddingBottom = domain.PaddingBottom,
            PaddingLeft = domain.PaddingLeft,
            PaddingRight = domain.PaddingRight,

            ShowLabel = domain.ShowLabel,
            CustomLabel = domain.CustomLabel,
            LabelHorizontalAlignment = domain.LabelHorizontalAlignment,
            LabelVerticalAlignment = domain.LabelVerticalAlignment,
            LabelMarginTop = domain.LabelMarginTop,
            LabelMarginBottom = domain.LabelMarginBottom,
            LabelMarginLeft = domain.LabelMarginLeft,
            LabelMarginRight = domain.LabelMarginRight,

            ValueHorizontalAlignment = domain.ValueHorizontalAlignment,
            ValueVerticalAlignment = domain.ValueVerticalAlignment,
            ValueMarginTop = domain.ValueMarginTop,
            ValueMarginBottom = domain.ValueMarginBottom,
            ValueMarginLeft = domain.ValueMarginLeft,
            ValueMarginRight = domain.ValueMarginRight,
            DecimalPlaces = domain.DecimalPlaces,
            ShowUnit = domain.ShowUnit,

            ShowHeaderBar = domain.ShowHeaderBar,
            HeaderBackgroundColor = domain.HeaderBackgroundColor.ToMediaColor(),
            HeaderForegroundColor = domain.HeaderForegroundColor.ToMediaColor(),
            HeaderHeight = domain.HeaderHeight,

            BorderColor = domain.BorderColor.ToMediaColor(),
            BorderThickness = domain.BorderThickness,
            BorderGradientStart = domain.BorderGradientStart.ToMediaColor(),
            BorderGradientEnd = domain.BorderGradientEnd.ToMediaColor(),
            BorderGradientAngle = domain.BorderGradientAngle,

            CornerRadiusTopLeft = domain.CornerRadiusTopLeft,
            CornerRadiusTopRight = domain.CornerRadiusTopRight,
            CornerRadiusBottomLeft = domain.CornerRadiusBottomLeft,
            CornerRadiusBottomRight = domain.CornerRadiusBottomRight,
            
            BackgroundGradientStart = domain.BackgroundGradientStart.ToMediaColor(),
            BackgroundGradientEnd = domain.BackgroundGradientEnd.ToMediaColor(),
            BackgroundGradientAngle = domain.BackgroundGradientAngle,
            BackgroundImagePath = domain.BackgroundImagePath,
            
            GearPaths = domain.GearPaths?.ToDictionary(kv => kv.Key, kv => kv.Value),
        };
    }

    /// <summary>
    /// Each call builds a fresh PodStyleOverrides from the current property values. This instance
    /// is left as it was and can keep being edited.
    /// </summary>
    public PodStyleOverrides ToDomain()
    {
        return new PodStyleOverrides
        {
            BackgroundColor = BackgroundColor.ToArgbColor(),
            ForegroundColor = ForegroundColor.ToArgbColor(),
            AccentColor = AccentColor.ToArgbColor(),
            LabelColor = LabelColor.ToArgbColor(),

            FontSizeMultiplier = FontSizeMultiplier,
            LabelFontSizeMultiplier = LabelFontSizeMultiplier,
            ValueFontSizeMultiplier = ValueFontSizeMultiplier,
            CornerRadius = CornerRadius,
            Padding = Padding,
            PaddingTop = PaddingTop,
            PaddingBottom = PaddingBottom,
            PaddingLeft = PaddingLeft,
            PaddingRight = PaddingRight,

            ShowLabel = ShowLabel,
            CustomLabel = CustomLabel,
            LabelHorizontalAlignment = LabelHorizontalAlignment,
            LabelVerticalAlignment = LabelVerticalAlignment,
            LabelMarginTop = LabelMarginTop,
            LabelMarginBottom = LabelMarginBottom,
            LabelMarginLeft = LabelMarginLeft,
            LabelMarginRight = LabelMarginRight,

            ValueHorizontalAlignment = ValueHorizontalAlignment,
            ValueVerticalAlignment = ValueVerticalAlignment,
            ValueMarginTop = ValueMarginTop,
            ValueMarginBottom = ValueMarginBottom,
            ValueMarginLeft = ValueMarginLeft,
            ValueMarginRight = ValueMarginRight,
            DecimalPlaces = DecimalPlaces,
            ShowUnit = ShowUnit,

            ShowHeaderBar = ShowHeaderBar,
            HeaderBackgroundColor = HeaderBackgroundColor.ToArgbColor(),
            HeaderForegroundColor = HeaderForegroundColor.ToArgbColor(),
            HeaderHeight = HeaderHeight,

            BorderColor = BorderColor.ToArgbColor(),
            BorderThickness = BorderThickness,
            BorderGradientStart = BorderGradientStart.ToArgbColor(),
            BorderGradientEnd = BorderGradientEnd.ToArgbColor(),
            BorderGradientAngle = BorderGradientAngle,

            CornerRadiusTopLeft = CornerRadiusTopLeft,
            CornerRadiusTopRight = CornerRadiusTopRight,
            CornerRadiusBottomLeft = CornerRadiusBottomLeft,
            CornerRadiusBottomRight = CornerRadiusBottomRight,
            
            BackgroundGradientStart = BackgroundGradientStart.ToArgbColor(),
            BackgroundGradientEnd = BackgroundGradientEnd.ToArgbColor(),
            BackgroundGradientAngle = BackgroundGradientAngle,
            BackgroundImagePath = BackgroundImagePath,
            
            GearPaths = GearPaths,
        };
    }
}
