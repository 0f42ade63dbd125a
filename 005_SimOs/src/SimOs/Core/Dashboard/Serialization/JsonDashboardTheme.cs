/*
 * Holds a dashboard theme as plain data: an Id and a Name string, then ArgbColor values for
 * backgrounds, overlays, text, accents and status colors. Every member is nullable, so a theme can
 * leave any color unset, and this class fills in no default for it.
 */
namespace SimOs.Core.Dashboard.Serialization;

using SimOs.Core.Led.Gradient;

public sealed class JsonDashboardTheme
{
    public string? Id { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// ArgbColor comes from the LED gradient namespace imported above.
    /// </summary>
    public ArgbColor? BackgroundColor { get; set; }
    public ArgbColor? PodBackgroundColor { get; set; }
    public ArgbColor? PanelBackgroundColor { get; set; }
    public ArgbColor? RaisedBackgroundColor { get; set; }
    public ArgbColor? HoverBackgroundColor { get; set; }
    public ArgbColor? SurfaceOverlayColor { get; set; }
    public ArgbColor? PillOverlayColor { get; set; }
    public ArgbColor? HairlineOverlayColor { get; set; }
    public ArgbColor? SeparatorOverlayColor { get; set; }

    public ArgbColor? ForegroundColor { get; set; }
    public ArgbColor? AccentColor { get; set; }
    public ArgbColor? LabelColor { get; set; }
    /// <summary>
    /// Positive, negative, warning, danger and throttle are separate colors; none is derived from
    /// another here.
    /// </summary>
    public ArgbColor? PositiveColor { get; set; }
    public ArgbColor? NegativeColor { get; set; }
    public ArgbColor? WarningColor { get; set; }
    public ArgbColor? DangerColor { get; set; }
    public ArgbColor? ThrottleColor { get; set; }
}
