using System;
using System.Collections.Generic;

namespace SimOs.Core.Led.Gradient;

/// <summary>
/// Projects 2D coordinates (0-1 normalized) onto a gradient direction,
/// returning a scalar 0.0-1.0.
/// </summary>
public static class GradientProjector
{
    /// <summary>
    /// Project a 2D coordinate onto the gradient axis. x and y must be 0.0-1.0
    /// normalized. Returns 0.0 at position 0, 1.0 at the far end.
    /// </summary>
    public static double Project(double x, double y, GradientDirection direction,
        double customAngleDegrees = 0.0)
    {
        // Each diagonal averages two axis terms, so a corner-to-corner sweep stays within 0-1; for
        // example, DiagonalTlBr at (1, 0) gives 0.5. Unknown enum values fall back to
        // left-to-right.
        return direction switch
        {
            GradientDirection.LeftToRight => x,
            GradientDirection.RightToLeft => 1.0 - x,
            GradientDirection.TopToBottom => y,
            GradientDirection.BottomToTop => 1.0 - y,
            GradientDirection.DiagonalTlBr => (x + y) / 2.0,
            GradientDirection.DiagonalTrBl => (1.0 - x + y) / 2.0,
            GradientDirection.DiagonalBlTr => (x + (1.0 - y)) / 2.0,
            GradientDirection.DiagonalBrTl => (1.0 - x + (1.0 - y)) / 2.0,
            GradientDirection.Custom => ProjectCustomAngle(x, y, customAngleDegrees),
            _ => x,
        };
    }

    /// <summary>
    /// Project a batch of 2D positions. Returns a parallel array of scalars,
    /// min-max normalized to 0.0-1.0.
    /// </summary>
    public static double[] ProjectRegions(
        IReadOnlyList<(double X, double Y)> positions,
        GradientDirection direction,
        double customAngleDegrees = 0.0)
    {
        // Returning early keeps values[0] below from throwing on empty input.
        if (positions.Count == 0)
            return [];

        var values = new double[positions.Count];
        for (int i = 0; i < positions.Count; i++)
            values[i] = Project(positions[i].X, positions[i].Y, direction, customAngleDegrees);

        var min = values[0];
        var max = values[0];
        for (int i = 1; i < values.Length; i++)
        {
            if (values[i] < min) min = values[i];
            if (values[i] > max) max = values[i];
        }

        // When every position projects to the same value, such as a single LED, all outputs become
        // 0 so nothing is divided by zero.
        var range = max - min;
        if (range < 1e-9)
        {
            Array.Fill(values, 0.0);
            return values;
        }

        // Rescaling stretches the group to the full gradient; for example, raw values 0.2, 0.4 and
        // 0.6 become 0, 0.5 and 1.
        for (int i = 0; i < values.Length; i++)
            values[i] = (values[i] - min) / range;

        return values;
    }

    private static double ProjectCustomAngle(double x, double y, double angleDegrees)
    {
        var angle = angleDegrees * Math.PI / 180.0;
        var dx = Math.Cos(angle);
        var dy = Math.Sin(angle);

        // A linear projection reaches its extremes at the corners of the unit square, so only the
        // four corner values 0, dx, dy and dx+dy are needed.
        var raw = x * dx + y * dy;

        // Compute the min/max of the projection over the unit square.
        var minOverSquare = Math.Min(0, Math.Min(dx, Math.Min(dy, dx + dy)));
        // At 45 degrees, dx and dy are both about 0.707, so the range is about 1.414 and (1, 1)
        // maps to 1.
        var maxOverSquare = Math.Max(0, Math.Max(dx, Math.Max(dy, dx + dy)));
        var range = maxOverSquare - minOverSquare;

        return range >= 1e-9 ? (raw - minOverSquare) / range : 0;
    }
}
