using System;
using System.Collections.Generic;

namespace SimOs.Controls.Designer;

/// <summary>Computes ruler tick positions and intervals for the canvas designer ruler strips.</summary>
public static class DesignerRuler
{
    /// <summary>Candidate interval values in pixels, sorted ascending.</summary>
    private static readonly double[] TickIntervals = [10, 20, 25, 50, 100, 200, 250, 500, 1000];

    /// <summary>Returns the rounded-number tick interval that best fits at the given zoom, targeting roughly 80 screen pixels between ticks.</summary>
    public static double ComputeTickInterval(double zoom)
    {
        // Example: at zoom 2 the ideal is 40 canvas units; with the 0.7 factor the first value at
        // least 28 is chosen, which is 50.
        double idealInterval = 80.0 / zoom;

        foreach (double interval in TickIntervals)
        {
            // The 0.7 factor allows an interval somewhat below the ideal, so ticks may sit as
            // close as about 56 screen pixels.
            if (interval >= idealInterval * 0.7)
            {
                return interval;
            }
        }

        // At very low zoom no candidate is large enough, so the largest interval is used.
        return TickIntervals[^1];
    }

    /// <summary>Returns all ticks visible within the given canvas viewport span, generated at 5 minor steps per major interval.</summary>
    public static List<CanvasRulerTick> ComputeVisibleTicks(
        double viewStart, double viewLength, double zoom, double interval)
    {
        var ticks = new List<CanvasRulerTick>();
        double step = interval / 5.0;
        double viewEnd = viewStart + viewLength;
        // The start snaps down to a whole step so ticks line up with the same positions no matter
        // where the view begins, including negative offsets.
        double aligned = Math.Floor(viewStart / step) * step;

        for (double pos = aligned; pos <= viewEnd; pos += step)
        {
            // Floating step sums drift, so a position counts as major when it lies within 1% of a
            // step of a multiple of the interval on either side.
            bool isMajor = Math.Abs(pos % interval) < step * 0.01
                        || Math.Abs(pos % interval - interval) < step * 0.01;
            ticks.Add(new CanvasRulerTick(pos, isMajor, isMajor ? ((int)Math.Round(pos)).ToString() : null));
        }

        return ticks;
    }
}

/// <summary>A single tick mark on a canvas ruler strip.</summary>
public readonly record struct CanvasRulerTick(double Position, bool IsMajor, string? Label);
