/*
 * Holds a component's optional style settings as a plain data class: icon sizing and mapping,
 * block colors and sizes, effects, and label and number formatting. Every property is nullable, so
 * a value left out stays null and can be told apart from one set explicitly, even to false or
 * zero.
 */
using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Serialization;

public sealed class JsonComponentStyleOverrides
{
    // Layout & Visibility
    public double? IconSize { get; set; }
    /// <summary>
    /// Both keys and values are plain strings, and this class puts no rule on which keys may
    /// appear.
    /// </summary>
    public Dictionary<string, string>? IconMap { get; set; }
    public string? IconPathOverride { get; set; }
    public double? SeparatorThickness { get; set; }

    // Block
    public ThemeColorValue? ButtonBorderColor { get; set; }
    public double? ButtonCornerRadius { get; set; }
    public ThemeColorValue? SliderThumbColor { get; set; }
    public double? SliderThumbSize { get; set; }

    // Effects
    public string? BlendMode { get; set; }
    public JsonComponentShadow? Shadow { get; set; }
    public JsonComponentGlow? Glow { get; set; }
    public Dictionary<string, string>? GearPaths { get; set; }

    // Formatting
    public bool? ShowLabel { get; set; }
    public string? CustomLabel { get; set; }
    public int? DecimalPlaces { get; set; }
    public bool? ShowUnit { get; set; }
}
