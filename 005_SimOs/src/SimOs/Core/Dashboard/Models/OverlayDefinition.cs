/*
 * Immutable overlay configuration covering identity, enablement, type and priority, a size that
 * defaults to 200 by 80, placement settings, grid and components, style overrides, and show and
 * dismiss settings. ComputePosition turns the placement settings into a top-left point for a given
 * display size. For anchor placement it calls ComputeAnchorPosition. It then clamps the point so
 * the overlay stays fully on screen whenever it fits.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Overlays;

namespace SimOs.Core.Dashboard.Models;

public sealed record OverlayDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public bool IsEnabled { get; init; } = true;

    public required OverlayType OverlayType { get; init; }
    public int Priority { get; init; } = 0;
    public string? CustomKey { get; init; }

    public double Width { get; init; } = 200;
    public double Height { get; init; } = 80;

    public OverlayPositionMode PositionMode { get; init; } = OverlayPositionMode.Center;
    public OverlayAnchor? AnchorPoint { get; init; }
    public double OffsetX { get; init; } = 0;
    public double OffsetY { get; init; } = 0;

    public DashboardGridDefinition Grid { get; init; } = DashboardGridDefinition.Default;
    public IReadOnlyList<ComponentDefinition> Components { get; init; } = [];
    public SurfaceStyleOverrides? StyleOverrides { get; init; }

    public TriggerDefinition? ShowTrigger { get; init; }
    /// <summary>
    /// The fully qualified name is needed because the DismissBehavior property shadows the type
    /// name inside this record; the default dismissal is Manual.
    /// </summary>
    public DismissConfig DismissBehavior { get; init; } = new() { Behavior = SimOs.Core.Dashboard.Models.DismissBehavior.Manual };

    /// <summary>
    /// Worked example: in Center mode on a 1920 by 1080 display with the default size and zero
    /// offsets, x = (1920 - 200) / 2 = 860 and y = (1080 - 80) / 2 = 500.
    /// </summary>
    public (double X, double Y) ComputePosition(double displayWidth, double displayHeight)
    {
        double x, y;

        switch (PositionMode)
        {
            case OverlayPositionMode.Manual:
                x = OffsetX;
                y = OffsetY;
                break;

            case OverlayPositionMode.Center:
                x = (displayWidth - Width) / 2 + OffsetX;
                y = (displayHeight - Height) / 2 + OffsetY;
                break;

            case OverlayPositionMode.Anchor:
                (x, y) = ComputeAnchorPosition(displayWidth, displayHeight);
                x += OffsetX;
                y += OffsetY;
                break;

            // Stretch pins x to 0 and uses only OffsetY; Width itself is left unchanged here.
            case OverlayPositionMode.Stretch:
                x = 0;
                y = OffsetY;
                break;

            default:
                x = 0;
                y = 0;
                break;
        }

        // Negative results are pulled back to 0. If the overlay is wider or taller than the
        // display, the upper bound becomes 0, so that coordinate is forced to 0.
        x = Math.Clamp(x, 0, Math.Max(0, displayWidth - Width));
        y = Math.Clamp(y, 0, Math.Max(0, displayHeight - Height));

        return (x, y);
    }

    private (double X, double Y) ComputeAnchorPosition(double displayWidth, double displayHeight)
    {
        // A null AnchorPoint becomes the enum's zero value, and any value matching no arm below
        // falls to the discard arms, giving 0.
        var anchor = AnchorPoint.GetValueOrDefault();

        // With 1920 wide and 200 wide, the left column gives 0, the centre column 860 and the
        // right column 1720.
        var x = anchor switch
        {
            OverlayAnchor.TopLeft or OverlayAnchor.MiddleLeft or OverlayAnchor.BottomLeft => 0,
            OverlayAnchor.Center or OverlayAnchor.TopCenter or OverlayAnchor.BottomCenter => (displayWidth - Width) / 2,
            OverlayAnchor.TopRight or OverlayAnchor.MiddleRight or OverlayAnchor.BottomRight => displayWidth - Width,
            _ => 0
        };

        // The vertical choice mirrors the horizontal one by row: top at 0, middle centred, bottom
        // flush with the display's lower edge.
        var y = anchor switch
        {
            OverlayAnchor.TopLeft or OverlayAnchor.TopCenter or OverlayAnchor.TopRight => 0,
            OverlayAnchor.Center or OverlayAnchor.MiddleLeft or OverlayAnchor.MiddleRight => (displayHeight - Height) / 2,
            OverlayAnchor.BottomLeft or OverlayAnchor.BottomCenter or OverlayAnchor.BottomRight => displayHeight - Height,
            _ => 0
        };

        return (x, y);
    }
}
