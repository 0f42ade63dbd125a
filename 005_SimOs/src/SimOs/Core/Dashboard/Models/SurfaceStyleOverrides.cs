using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Per-surface visual overrides. Every property is optional — null means "inherit my place
/// in the cascade" (Global → Group → Surface). Only force-change what genuinely needs
/// to differ from the inherited look: blank/null ⇒ the inherited value wins; a value ⇒ set for
/// this surface only.
/// </summary>
public sealed record SurfaceStyleOverrides
{
    /// <summary>
    /// Null inherits the group value, then the global one; a set value applies to this surface
    /// only.
    /// </summary>
    public ArgbColor? BackgroundColor { get; init; }

    /// <summary>0..1; opacity of the surface background.</summary>
    public double? BackgroundOpacity { get; init; }

    public double? CornerRadius { get; init; }

    public ArgbColor? BorderColor { get; init; }

    public double? BorderThickness { get; init; }

    public ArgbColor? ForegroundColor { get; init; }

    public ArgbColor? AccentColor { get; init; }

    public ArgbColor? LabelColor { get; init; }

    public ArgbColor? BarBackgroundColor { get; init; }

    public ArgbColor? BarFillColor { get; init; }

    /// <summary>
    /// A null font family inherits, so an empty string is a set value and not a request to inherit.
    /// </summary>
    public string? FontFamily { get; init; }

    /// <summary>
    /// Null keeps the inherited size rather than falling back to a fixed default.
    /// </summary>
    public double? BaseFontSize { get; init; }

    public double? LabelFontSize { get; init; }
}
