/*
 * Holds one popup overlay's settings as an immutable record and turns them into a screen origin.
 * Its init-only properties have defaults: 200 by 80 size, centered, enabled, normal priority and
 * manual dismiss. ComputePosition picks a raw origin from PositionMode and asks
 * ComputeAnchorPosition for the anchor case. It then applies the offsets and clamps the result so
 * the popup's box stays inside the display.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Popups;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Full popup overlay definition with anchoring, trigger, and dismiss configuration.
/// </summary>
public sealed record PopupDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public bool IsEnabled { get; init; } = true;
    public required PopupType PopupType { get; init; }
    public string? CustomKey { get; init; }
    public double Width { get; init; } = 200;
    public double Height { get; init; } = 80;
    public OverlayPositionMode PositionMode { get; init; } = OverlayPositionMode.Center;
    public OverlayAnchor? AnchorPoint { get; init; }
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    public bool IsAlertBanner { get; init; }
    public PopupPriority Priority { get; init; } = PopupPriority.Normal;
    public int ZIndex { get; init; }
    public DashboardGridDefinition Grid { get; init; } = DashboardGridDefinition.Default;
    public IReadOnlyList<ComponentDefinition> Components { get; init; } = [];
    public SurfaceStyleOverrides? StyleOverrides { get; init; }
    public TriggerDefinition? ShowTrigger { get; init; }
    public DismissConfig DismissBehavior { get; set; } = new() { Behavior = SimOs.Core.Dashboard.Models.DismissBehavior.Manual };

    /// <summary>Compute the final (X, Y) origin for this popup given display dimensions.</summary>
    public (double X, double Y) ComputePosition(double displayWidth, double displayHeight)
    {
        double x, y;

        switch (PositionMode)
        {
            case OverlayPositionMode.Manual:
                x = OffsetX;
                y = OffsetY;
                break;

            // Centers the box and then shifts it by the offsets. For example, an 800 by 480
            // display with the default 200 by 80 popup gives (300, 200).
            case OverlayPositionMode.Center:
                x = (displayWidth - Width) / 2 + OffsetX;
                y = (displayHeight - Height) / 2 + OffsetY;
                break;

            // Offsets are added after anchoring, so they nudge the popup away from the anchored
            // edge. Any push past an edge is undone by the clamp below.
            case OverlayPositionMode.Anchor:
                (x, y) = ComputeAnchorPosition(displayWidth, displayHeight);
                x += OffsetX;
                y += OffsetY;
                break;

            // Only the position is set here: the left edge is pinned to 0 and the width stays as
            // it is.
            case OverlayPositionMode.Stretch:
                x = 0;
                y = OffsetY;
                break;

            // Any mode not listed falls back to the top-left corner.
            default:
                x = 0;
                y = 0;
                break;
        }

        // The upper bound is floored at 0 because Math.Clamp throws when min exceeds max. A popup
        // wider or taller than the display therefore lands at 0 on that axis.
        x = Math.Clamp(x, 0, Math.Max(0, displayWidth - Width));
        y = Math.Clamp(y, 0, Math.Max(0, displayHeight - Height));

        return (x, y);
    }

    private (double X, double Y) ComputeAnchorPosition(double displayWidth, double displayHeight)
    {
        // With no anchor set, anchor mode behaves as top-left.
        var anchor = AnchorPoint ?? OverlayAnchor.TopLeft;

        // Columns are left edge 0, centered, or flush right. For example, BottomRight on an 800 by
        // 480 display yields (600, 400) before offsets.
        double x = anchor switch
        {
            OverlayAnchor.TopLeft or OverlayAnchor.MiddleLeft or OverlayAnchor.BottomLeft => 0,
            OverlayAnchor.Center or OverlayAnchor.TopCenter or OverlayAnchor.BottomCenter => (displayWidth - Width) / 2,
            OverlayAnchor.TopRight or OverlayAnchor.MiddleRight or OverlayAnchor.BottomRight => displayWidth - Width,
            _ => 0,
        };

        double y = anchor switch
        {
            OverlayAnchor.TopLeft or OverlayAnchor.TopCenter or OverlayAnchor.TopRight => 0,
            OverlayAnchor.Center or OverlayAnchor.MiddleLeft or OverlayAnchor.MiddleRight => (displayHeight - Height) / 2,
            OverlayAnchor.BottomLeft or OverlayAnchor.BottomCenter or OverlayAnchor.BottomRight => displayHeight - Height,
            _ => 0,
        };

        return (x, y);
    }
}
