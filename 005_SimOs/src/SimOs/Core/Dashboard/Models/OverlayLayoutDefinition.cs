using System.Diagnostics.CodeAnalysis;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Style overrides for a single element inside an overlay.
/// </summary>
[Obsolete("Use OverlayDefinition with ComponentDefinition trees instead. This type will be removed in a future release.")]
public sealed record OverlayElementStyleOverrides
{
    /// <summary>
    /// Every override is nullable, so an unset value stays distinguishable from an explicit one
    /// such as zero or black.
    /// </summary>
    public Led.Gradient.ArgbColor? ForegroundColor { get; init; }
    public Led.Gradient.ArgbColor? BackgroundColor { get; init; }
    public Led.Gradient.ArgbColor? AccentColor { get; init; }
    public double? FontSize { get; init; }
    public int? FontWeight { get; init; }
    public HorizontalContentAlignment? HorizontalAlignment { get; init; }
    public VerticalContentAlignment? VerticalAlignment { get; init; }
    public double? Padding { get; init; }
    public double? MarginTop { get; init; }
    public double? MarginBottom { get; init; }
    public double? MarginLeft { get; init; }
    public double? MarginRight { get; init; }
    /// <summary>Progress bar fill color.</summary>
    public Led.Gradient.ArgbColor? BarFillColor { get; init; }
    /// <summary>Progress bar background color.</summary>
    public Led.Gradient.ArgbColor? BarBackgroundColor { get; init; }
    /// <summary>Progress bar average marker color.</summary>
    public Led.Gradient.ArgbColor? MarkerColor { get; init; }
    /// <summary>Progress bar height in pixels.</summary>
    public double? BarHeight { get; init; }
    /// <summary>Progress bar corner radius in pixels.</summary>
    public double? BarCornerRadius { get; init; }
    /// <summary>Progress bar marker stroke thickness.</summary>
    public double? MarkerThickness { get; init; }
    /// <summary>Separator/divider thickness in pixels.</summary>
    public double? Thickness { get; init; }
    /// <summary>Icon size in pixels.</summary>
    public double? IconSize { get; init; }
    /// <summary>Button border color.</summary>
    public Led.Gradient.ArgbColor? ButtonBorderColor { get; init; }
    /// <summary>Button corner radius in pixels.</summary>
    public double? ButtonCornerRadius { get; init; }
    /// <summary>Slider thumb color.</summary>
    public Led.Gradient.ArgbColor? SliderThumbColor { get; init; }
    /// <summary>Slider thumb diameter in pixels.</summary>
    public double? SliderThumbSize { get; init; }
}

/// <summary>
/// Describes the position, size, and grid layout of an overlay panel.
/// </summary>
/// <remarks>
/// An overlay layout combines metadata (ID, type, size), positioning (anchor, offsets),
/// and grid structure (columns, rows, gaps) with elements placed in the grid.
/// </remarks>
[Obsolete("Use OverlayDefinition with ComponentDefinition trees instead. This type will be removed in a future release.")]
public sealed record OverlayLayoutDefinition
{
    /// <summary>
    /// The unique identifier for this overlay layout.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>The category of this overlay.</summary>
    public required OverlayType OverlayType { get; init; }

    /// <summary>The width of the overlay in pixels. Defaults to 200.</summary>
    public double Width { get; init; } = 200;

    /// <summary>The height of the overlay in pixels. Defaults to 80.</summary>
    public double Height { get; init; } = 80;

    /// <summary>
    /// The anchor position where the overlay is positioned on the display.
    /// Determines which corner or edge the overlay is aligned to.
    /// </summary>
    public OverlayAnchor Anchor { get; init; } = OverlayAnchor.TopLeft;

    /// <summary>The horizontal offset in pixels from the anchor position. Defaults to 0.</summary>
    public double OffsetX { get; init; }

    /// <summary>The vertical offset in pixels from the anchor position. Defaults to 0.</summary>
    public double OffsetY { get; init; }

    /// <summary>
    /// The grid layout defining the columns, rows, and padding of the overlay.
    /// </summary>
    public DashboardGridDefinition Grid { get; init; } = new()
    {
        Columns = 1,
        Rows = 1,
        Padding = 8,
        CellGap = 2
    };

    /// <summary>The elements to display in the overlay.</summary>
    public required IReadOnlyList<OverlayElementDefinition> Elements { get; init; }

    /// <summary>
    /// Optional style overrides applied to this overlay.
    /// </summary>
    public SurfaceStyleOverrides? StyleOverrides { get; init; }

    /// <summary>Computes the pixel position of the overlay area based on the anchor, offset, and display dimensions.</summary>
    public (double X, double Y) ComputePosition(double displayWidth, double displayHeight)
    {
        // Left anchors use OffsetX as x directly. Centre anchors start from half the free width:
        // (800 - 200) / 2 = 300, plus OffsetX. Right anchors start at displayWidth - Width, so a
        // positive OffsetX pushes past the edge and is clamped, while a negative one moves inward.
        // Any other anchor value is centred and ignores OffsetX.
        var x = Anchor switch
        {
            OverlayAnchor.TopLeft or OverlayAnchor.MiddleLeft or OverlayAnchor.BottomLeft => OffsetX,
            OverlayAnchor.Center or OverlayAnchor.TopCenter or OverlayAnchor.BottomCenter => (displayWidth - Width) / 2 + OffsetX,
            OverlayAnchor.TopRight or OverlayAnchor.MiddleRight or OverlayAnchor.BottomRight => displayWidth - Width + OffsetX,
            _ => (displayWidth - Width) / 2
        };

        // This mirrors the horizontal case. Center shares the middle row with MiddleLeft and
        // MiddleRight, so a 480-pixel display and an 80-pixel panel give (480 - 80) / 2 = 200,
        // plus OffsetY. Unlisted anchors are centred and ignore OffsetY.
        var y = Anchor switch
        {
            OverlayAnchor.TopLeft or OverlayAnchor.TopCenter or OverlayAnchor.TopRight => OffsetY,
            OverlayAnchor.Center or OverlayAnchor.MiddleLeft or OverlayAnchor.MiddleRight => (displayHeight - Height) / 2 + OffsetY,
            OverlayAnchor.BottomLeft or OverlayAnchor.BottomCenter or OverlayAnchor.BottomRight => displayHeight - Height + OffsetY,
            _ => (displayHeight - Height) / 2
        };

        // Clamping keeps the panel fully on screen. The upper bound is floored at 0 because
        // Math.Clamp throws when its minimum exceeds its maximum, which would happen for a panel
        // larger than the display. For example, a 1000-pixel-wide panel on an 800-pixel display
        // gets a maximum of 0, so x is pinned to 0. On an 800-pixel display, a 200-pixel TopRight
        // panel with OffsetX 50 computes x = 650 and is clamped back to 600.
        return (
            Math.Clamp(x, 0, Math.Max(0, displayWidth - Width)),
            Math.Clamp(y, 0, Math.Max(0, displayHeight - Height)));
    }
}
