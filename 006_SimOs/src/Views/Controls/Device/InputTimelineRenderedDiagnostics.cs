/*
 * Immutable records hold already-computed geometry and text for an input timeline: per-lane traces
 * with optional press, release and neutral heights, detent rectangles and burst captions.
 */
using System.Collections.Generic;
using System.Windows;

namespace SimOs.Views.Controls.Device;

// Pure rendered-geometry records for the full-page input timeline engineering evidence.
internal sealed record InputTimelineRenderedHallLane(
    string Name,
    string Source,
    string Reading,
    IReadOnlyList<Point> Trace,
    double? PressY,
    double? ReleaseY,
    double? NeutralY,
    IReadOnlyList<Rect> HeldSpans,
    string Note,
    bool IsStuck);

/// <summary>
/// Record equality compares Bounds and IsReversal by value.
/// </summary>
internal sealed record InputTimelineRenderedDetent(Rect Bounds, bool IsReversal);

/// <summary>
/// Equality covers all three members, so bursts with the same text but different warning flags are
/// unequal.
/// </summary>
internal sealed record InputTimelineRenderedBurst(
    string Title,
    string Subtitle,
    bool IsSubtitleWarning);
