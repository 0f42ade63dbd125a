/*
 * Works on an RPM scale instead of canvas units. The dragged X is multiplied by the redline RPM
 * and compared with the upper bound and with a lower bound raised by a small gap; results are
 * divided by the redline to give normalized X candidates. Outside that window the drag yields a
 * single clamp candidate with zero distance. Inside it, each sibling RPM within the window yields
 * a candidate, and the nearest tick yields one when ticks are enabled and it lies within the
 * window. Only the X axis is used, and the vertical drag position is ignored.
 */
using System.Collections.Generic;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Snaps a dragged item's X position to alignment points along the RPM axis.
/// The provider emits candidates to clamp the drag to the hard bounds and to
/// align with sibling RPM thresholds and RPM ticks.
/// </summary>
public sealed class RpmThresholdSnapProvider : ISnapProvider
{
    /// <summary>
    /// The gap is a fraction of the redline: a redline of 8000 gives 8 RPM, so a lower bound of
    /// 1000 gives an allowed minimum of 1008.
    /// </summary>
    private const double MinGapFraction = 0.001;

    private readonly double _redlineRpm;
    private readonly double _tickRpm;
    private readonly double _lowerBoundRpm;
    private readonly double _upperBoundRpm;
    private readonly IReadOnlyList<double> _siblingRpms;

    public RpmThresholdSnapProvider(
        double redlineRpm,
        double tickRpm,
        double lowerBoundRpm,
        double upperBoundRpm,
        IReadOnlyList<double>? siblingRpms = null)
    {
        // A zero or negative redline is rejected because every conversion in both directions
        // multiplies or divides by it.
        if (redlineRpm <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(redlineRpm), redlineRpm, "Redline RPM must be greater than zero.");
        }

        _redlineRpm = redlineRpm;
        _tickRpm = tickRpm;
        _lowerBoundRpm = lowerBoundRpm;
        _upperBoundRpm = upperBoundRpm;
        // A missing sibling list becomes an empty array, so GatherCandidates can iterate it
        // without a null check.
        _siblingRpms = siblingRpms ?? System.Array.Empty<double>();
    }

    public IEnumerable<SnapCandidate> GatherCandidates(SnapContext context)
    {
        System.ArgumentNullException.ThrowIfNull(context);

        var draggedRpm = context.DraggedX * _redlineRpm;

        var gap = MinGapFraction * _redlineRpm;
        var clampLowRpm = _lowerBoundRpm + gap;

        if (draggedRpm < clampLowRpm)
        {
            // Min keeps the clamp target at or below the upper bound when the bounds are closer
            // together than the gap.
            var snapTarget = System.Math.Min(clampLowRpm, _upperBoundRpm);
            yield return ClampCandidate(snapTarget);
        }
        else if (draggedRpm > _upperBoundRpm)
        {
            yield return ClampCandidate(_upperBoundRpm);
        }
        else
        {
            foreach (var siblingRpm in _siblingRpms)
            {
                // Siblings outside the allowed window are skipped, so no candidate pulls the drag
                // past a bound.
                if (siblingRpm < clampLowRpm || siblingRpm > _upperBoundRpm)
                {
                    continue;
                }

                yield return MakeCandidate(draggedRpm, siblingRpm, context.CanvasWidth, context.Zoom, SnapPriority.Center);
            }

            // A tick spacing of zero or less turns tick snapping off.
            if (_tickRpm > 0)
            {
                // Example: 4130 RPM with 500 RPM ticks rounds 8.26 to 8, giving 4000, which is a
                // normalized 0.5 with a redline of 8000.
                var snappedToTick = System.Math.Round(draggedRpm / _tickRpm) * _tickRpm;
                if (snappedToTick >= clampLowRpm && snappedToTick <= _upperBoundRpm)
                {
                    yield return MakeCandidate(draggedRpm, snappedToTick, context.CanvasWidth, context.Zoom, SnapPriority.Grid);
                }
            }
        }
    }

    private SnapCandidate ClampCandidate(double clampedRpm)
    {
        var normalized = clampedRpm / _redlineRpm;
        // Clamp candidates report zero distance, ExactPoint priority and an empty target id.
        return new SnapCandidate(normalized, SnapAxis.X, SnapPriority.ExactPoint, 0d, System.String.Empty, SnapPointKind.Origin, SnapPointKind.Origin);
    }

    private SnapCandidate MakeCandidate(double draggedRpm, double targetRpm, double canvasWidth, double zoom, SnapPriority priority)
    {
        var normalized = targetRpm / _redlineRpm;
        var distance = System.Math.Abs(draggedRpm / _redlineRpm - normalized) * canvasWidth * zoom;
        // Tick candidates, the only ones given Grid priority, get GridLine as their target kind;
        // siblings get Origin.
        return new SnapCandidate(normalized, SnapAxis.X, priority, distance, System.String.Empty, SnapPointKind.Origin, priority == SnapPriority.Grid ? SnapPointKind.GridLine : SnapPointKind.Origin);
    }
}
