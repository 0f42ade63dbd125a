/*
 * Thins a polyline of timeline points in place. Consecutive points whose X falls in the same
 * whole-pixel column form a run. A run longer than four keeps its first point, its lowest and
 * highest points in their original order, and its last point. Shorter runs are copied unchanged,
 * and the list is then cut down to the kept points.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Views.Controls.Device;

/// <summary>
/// Reduces points to one vertical extreme pair per pixel column while preserving the event stroke.
/// </summary>
internal static class InputTimelineColumns
{
    /// <summary>
    /// Collapses each pixel column to first/minimum/maximum/last when it has more than four points.
    /// </summary>
    public static void Reduce(List<System.Windows.Point> points)
    {
        // Next slot to keep a point in; it never passes the read index, so compacting in place
        // works.
        int writer = 0;
        for (int i = 0; i < points.Count;)
        {
            double column = Math.Floor(points[i].X);
            int end = i + 1, low = i, high = i;
            // Only consecutive points join a run, so a column revisited later starts a new run;
            // ties keep the earliest minimum and maximum.
            while (end < points.Count && Math.Floor(points[end].X) == column)
            {
                if (points[end].Y < points[low].Y)
                {
                    low = end;
                }
                if (points[end].Y > points[high].Y)
                {
                    high = end;
                }
                end++;
            }
            int last = end - 1;
            // A run of four or fewer points is kept whole.
            if (last - i < 4)
            {
                for (int n = i; n <= last; n++)
                {
                    points[writer++] = points[n];
                }
            }
            else
            {
                int first = Math.Min(low, high), second = Math.Max(low, high);
                // Values are copied first because the writes below can reach these indices.
                System.Windows.Point firstPoint = points[i], firstExtreme = points[first];
                System.Windows.Point secondPoint = points[second], lastPoint = points[last];
                points[writer++] = firstPoint;
                // An extreme that coincides with the first or last point, or with the other
                // extreme, is written once. Example: Y values 5, 2, 8, 3, 9, 4 in one column
                // reduce to 5, 2, 9, 4.
                if (first != i && first != last)
                {
                    points[writer++] = firstExtreme;
                }
                if (second != first && second != last)
                {
                    points[writer++] = secondPoint;
                }
                points[writer++] = lastPoint;
            }
            i = end;
        }
        // Drops the tail left behind by compaction; an empty list passes through unchanged.
        points.RemoveRange(writer, points.Count - writer);
    }
}
