using System.Collections.Generic;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Per-pod style overrides that extend background gradients.
/// All properties are optional - null values inherit from defaults.
/// </summary>
public sealed record PodStyleOverrides
{
    /// <summary>
    /// Background color override (solid color, alternative to ColorGradient).
    /// </summary>
    public ArgbColor? BackgroundColor { get; init; }

    /// <summary>
    /// Foreground/text color override.
    /// </summary>
    public ArgbColor? ForegroundColor { get; init; }

    /// <summary>
    /// Accent/highlight color override.
    /// </summary>
    public ArgbColor? AccentColor { get; init; }

    /// <summary>
    /// Label text color override.
    /// </summary>
    public ArgbColor? LabelColor { get; init; }

    /// <summary>
    /// Font size multiplier (1.0 = normal, 0.5 = half, 2.0 = double).
    /// </summary>
    public double? FontSizeMultiplier { get; init; }

    /// <summary>
    /// Label font size multiplier (relative to normal label size).
    /// </summary>
    public double? LabelFontSizeMultiplier { get; init; }

    /// <summary>
    /// Value font size multiplier (relative to normal value size).
    /// </summary>
    public double? ValueFontSizeMultiplier { get; init; }

    /// <summary>
    /// Corner radius in pixels for rounded corners.
    /// </summary>
    public double? CornerRadius { get; init; }

    /// <summary>
    /// Overall padding override (applies to all sides if specific sides not set).
    /// </summary>
    public double? Padding { get; init; }

    /// <summary>
    /// Individual side padding overrides (top, bottom, left, right).
    /// </summary>
    public double? PaddingTop { get; init; }
    /// <summary>
    /// Each side is its own nullable value, so one side can be set while the others stay null. A
    /// with-expression that sets one side copies the other three unchanged.
    /// </summary>
    public double? PaddingBottom { get; init; }
    /// <summary>
    /// An explicit 0.0 here is a real override that removes left padding, and it differs from null,
    /// which leaves this side to the default.
    /// </summary>
    public double? PaddingLeft { get; init; }
    public double? PaddingRight { get; init; }

    /// <summary>
    /// Show label override (null = use default, true/false = override).
    /// </summary>
    public bool? ShowLabel { get; init; }

    /// <summary>
    /// Custom label text override.
    /// </summary>
    public string? CustomLabel { get; init; }

    /// <summary>
    /// Label horizontal alignment override.
    /// </summary>
    public HorizontalContentAlignment? LabelHorizontalAlignment { get; init; }

    /// <summary>
    /// Label vertical alignment override.
    /// </summary>
    public VerticalContentAlignment? LabelVerticalAlignment { get; init; }
    /// <summary>
    /// The label margins have no shared overall value in this record. Each side is null unless it
    /// is set on its own, and a null side inherits the tile's default.
    /// </summary>
    public double? LabelMarginTop { get; init; }
    /// <summary>
    /// Record equality uses Equals on each side value, so double.NaN compares equal to double.NaN
    /// here, unlike the == operator on two doubles.
    /// </summary>
    public double? LabelMarginBottom { get; init; }
    public double? LabelMarginLeft { get; init; }
    public double? LabelMarginRight { get; init; }

    /// <summary>
    /// Value horizontal alignment override.
    /// </summary>
    public HorizontalContentAlignment? ValueHorizontalAlignment { get; init; }

    /// <summary>
    /// Value vertical alignment override.
    /// </summary>
    public VerticalContentAlignment? ValueVerticalAlignment { get; init; }
    /// <summary>
    /// The value margins mirror the label margins field for field but are stored separately, so
    /// setting a label margin never changes a value margin, and the reverse also holds.
    /// </summary>
    public double? ValueMarginTop { get; init; }
    /// <summary>
    /// Record equality compares these nullable doubles by value, so two overrides with the same
    /// margins are equal. A null margin is not equal to 0.0, because null inherits the default
    /// while 0.0 forces no margin.
    /// </summary>
    public double? ValueMarginBottom { get; init; }
    /// <summary>
    /// Nothing in this record limits the range, so negative or very large margins are stored as
    /// given.
    /// </summary>
    public double? ValueMarginLeft { get; init; }
    /// <summary>
    /// Changing any margin through a with-expression gives a new record that no longer equals the
    /// original, while the original stays unchanged.
    /// </summary>
    public double? ValueMarginRight { get; init; }

    /// <summary>
    /// Decimal places override for value display.
    /// </summary>
    public int? DecimalPlaces { get; init; }

    /// <summary>
    /// Show unit override (null = use default).
    /// </summary>
    public bool? ShowUnit { get; init; }

    // Header Bar, Border, Advanced Corner Radius, Background Image

    /// <summary>
    /// Show header bar with title/icon.
    /// </summary>
    public bool? ShowHeaderBar { get; init; }

    /// <summary>
    /// Header background color.
    /// </summary>
    public ArgbColor? HeaderBackgroundColor { get; init; }

    /// <summary>
    /// Header foreground/text color.
    /// </summary>
    public ArgbColor? HeaderForegroundColor { get; init; }

    /// <summary>
    /// Header height in pixels.
    /// </summary>
    public double? HeaderHeight { get; init; }

    /// <summary>
    /// Border color.
    /// </summary>
    public ArgbColor? BorderColor { get; init; }

    /// <summary>
    /// Border thickness in pixels.
    /// </summary>
    public double? BorderThickness { get; init; }

    /// <summary>
    /// Border gradient start color (for gradient borders).
    /// </summary>
    public ArgbColor? BorderGradientStart { get; init; }

    /// <summary>
    /// Border gradient end color (for gradient borders).
    /// </summary>
    public ArgbColor? BorderGradientEnd { get; init; }

    /// <summary>
    /// Border gradient angle in degrees.
    /// </summary>
    public double BorderGradientAngle { get; init; }

    /// <summary>
    /// Advanced corner radius - Top-Left.
    /// </summary>
    public double? CornerRadiusTopLeft { get; init; }

    /// <summary>
    /// Advanced corner radius - Top-Right.
    /// </summary>
    public double? CornerRadiusTopRight { get; init; }

    /// <summary>
    /// Advanced corner radius - Bottom-Left.
    /// </summary>
    public double? CornerRadiusBottomLeft { get; init; }

    /// <summary>
    /// Advanced corner radius - Bottom-Right.
    /// </summary>
    public double? CornerRadiusBottomRight { get; init; }

    /// <summary>
    /// Background gradient start color (alternative to BackgroundColor).
    /// </summary>
    public ArgbColor? BackgroundGradientStart { get; init; }

    /// <summary>
    /// Background gradient end color.
    /// </summary>
    public ArgbColor? BackgroundGradientEnd { get; init; }

    /// <summary>
    /// Background gradient angle in degrees.
    /// </summary>
    public double BackgroundGradientAngle { get; init; }

    /// <summary>
    /// Background image path or data URI.
    /// </summary>
    public string? BackgroundImagePath { get; init; }

    /// <summary>
    /// Per-gear icon path overrides. Key = GearId (e.g. "rpm", "velocity", "gas", "brake"), Value = path to SVG/image.
    /// When a gear ID is not present in this dictionary, the gear's default icon is used.
    /// The path can be a relative asset ref (e.g. "public/assets/gauges/icons/my-icon.svg")
    /// or an absolute file URI (e.g. "file:///C:/path/to/icon.svg").
    /// One path per gear — applied to both active and inactive states.
    /// </summary>
    public IReadOnlyDictionary<string, string>? GearPaths { get; init; }
}
