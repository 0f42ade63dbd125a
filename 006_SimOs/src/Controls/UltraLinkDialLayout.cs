using System;
using System.Windows;

namespace SimOs.Controls;

/// <summary>
/// The ring on which the rows of an Ultra-Link dial sit around its clock face.
/// </summary>
public readonly record struct UltraLinkDialRing
{
    public double SemiAxisX { get; init; }

    public double SemiAxisY { get; init; }

    public Size Row { get; init; }

    public double DialRadius { get; init; }

    public Size Bounds { get; init; }
}

public static class UltraLinkDialLayout
{
    /// Enough bisection steps that a lug sits further than a millionth of
    /// a pixel clear of its neighbour.
    public const int SolverSteps = 40;

    /// <summary>
    /// The clock angle, in degrees, of slot <paramref name="index"/> of
    /// <paramref name="count"/>: slot zero straight up, angles increasing
    /// clockwise. Zero slots is no slots, not a division by zero, so that
    /// <see cref="AngleAt"/> is total.
    /// </summary>
    public static double AngleAt(int index, int count)
    {
        return count <= 0 ? 0 : index * 360.0 / count;
    }

    /// <summary>
    /// The centre of a slot, offset from the centre of its ring in the
    /// frame of the ring it sits on.
    /// </summary>
    public static Point PositionAt(int index, int count, UltraLinkDialRing ring)
    {
        var radians = AngleAt(index, count) * Math.PI / 180.0;

        return new Point(
            ring.SemiAxisX * Math.Sin(radians),
            -ring.SemiAxisY * Math.Cos(radians));
    }

    /// <summary>
    /// The distance from the centre of the ring to a row centred at
    /// <paramref name="centre"/>, measured to the row's bounding box.
    /// Inside the box it is zero.
    /// </summary>
    public static double DistanceToRow(Point centre, Size row)
    {
        var dx = Math.Max(0.0, Math.Abs(centre.X) - row.Width / 2);
        var dy = Math.Max(0.0, Math.Abs(centre.Y) - row.Height / 2);

        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The ring for <paramref name="count"/> rows around a dial of at least
    /// <paramref name="minDialRadius"/>, expanded until every row clears
    /// the dial and every other row by <paramref name="gap"/>.
    /// </summary>
    public static UltraLinkDialRing Solve(int count, Size row, double minDialRadius, double gap)
    {
        // With a radius of 100, a gap of 4 and a row 40 wide, baseX is 124, so a row at three
        // o'clock has its inner edge at 104, just clear of the dial.
        var baseX = minDialRadius + gap + row.Width / 2;
        var baseY = minDialRadius + gap + row.Height / 2;
        var expansion = SolveExpansion(count, row, baseX, baseY, minDialRadius, gap);

        var ring = new UltraLinkDialRing
        {
            SemiAxisX = baseX + expansion,
            SemiAxisY = baseY + expansion,
            Row = row,
            DialRadius = minDialRadius,
            Bounds = new Size(minDialRadius * 2, minDialRadius * 2)
        };

        // Starting from the dial radius keeps the bounds from ever being smaller than the face.
        var maxRight = minDialRadius;
        var maxBottom = minDialRadius;
        // This stays infinite only when there are no rows.
        var nearest = double.PositiveInfinity;

        for (var slot = 0; slot < count; slot++)
        {
            var centre = PositionAt(slot, count, ring);

            maxRight = Math.Max(maxRight, Math.Abs(centre.X) + row.Width / 2);
            maxBottom = Math.Max(maxBottom, Math.Abs(centre.Y) + row.Height / 2);
            nearest = Math.Min(nearest, DistanceToRow(centre, row));
        }

        // The real clearance the ring keeps around the dial, and where the
        // clock face stops.
        var dialRadius = double.IsInfinity(nearest)
            ? minDialRadius
            : Math.Max(minDialRadius, nearest - gap);

        return ring with
        {
            DialRadius = dialRadius,
            Bounds = new Size(
                Math.Max(maxRight, dialRadius) * 2,
                Math.Max(maxBottom, dialRadius) * 2)
        };
    }

    /// <summary>
    /// The expansion by which <paramref name="baseX"/> and
    /// <paramref name="baseY"/> must grow for every row to clear every
    /// other and the dial.
    /// </summary>
    private static double SolveExpansion(
        int count, Size row, double baseX, double baseY, double clearRadius, double gap)
    {
        // No rows, or a base ring that already clears, needs no growth.
        if (count < 1 || IsClear(count, row, baseX, baseY, clearRadius, gap, 0))
        {
            return 0;
        }

        // This grows with the number of rows. For example, 12 rows of 40 by 20 with a gap of 4
        // give 12 × 64 = 768.
        var upper = count * (row.Width + row.Height + gap);

        if (!IsClear(count, row, baseX, baseY, clearRadius, gap, upper))
        {
            // Not clear even at the bound; keep it rather than bisect.
            return upper;
        }

        var lower = 0.0;
        var result = upper;

        // The invariant is that result always clears and lower never does. Forty halvings narrow
        // the gap between them to upper / 2^40.
        for (var step = 0; step < SolverSteps; step++)
        {
            var mid = (lower + result) / 2;

            if (IsClear(count, row, baseX, baseY, clearRadius, gap, mid))
            {
                result = mid;
            }
            else
            {
                lower = mid;
            }
        }

        return result;
    }

    private static bool IsClear(
        int count, Size row, double baseX, double baseY,
        double clearRadius, double gap, double expansion)
    {
        var semiAxisX = baseX + expansion;
        var semiAxisY = baseY + expansion;

        // This must match PositionAt, or the ring that is solved would differ from the ring that
        // is laid out.
        Point Centre(int index)
        {
            var radians = AngleAt(index, count) * Math.PI / 180.0;

            return new Point(
                semiAxisX * Math.Sin(radians),
                -semiAxisY * Math.Cos(radians));
        }

        for (var slot = 0; slot < count; slot++)
        {
            var centre = Centre(slot);

            if (DistanceToRow(centre, row) < clearRadius + gap)
            {
                return false;
            }

            for (var other = slot + 1; other < count; other++)
            {
                var second = Centre(other);

                // Two rows clash only when they are too close on both axes at once. Being far
                // enough apart on either axis is enough.
                if (Math.Abs(second.X - centre.X) < row.Width + gap
                    && Math.Abs(second.Y - centre.Y) < row.Height + gap)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
