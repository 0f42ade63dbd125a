using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Core.Visualizer.Models;

namespace SimOs.ViewModels;

/// <summary>
/// Lays the UltraLink encoder cards out the way the encoders sit on the wheel: rows from the
/// region map's encoder positions, top to bottom, each row left to right.
/// </summary>
internal static class EncoderArrangement
{
    /// <summary>
    /// False when the map does not place every encoder; then the caller keeps its own order.
    /// </summary>
    public static bool TryCreate(
        DeviceRegionMap? regionMap,
        int encoderCount,
        out IReadOnlyList<int> tileOrder,
        out IReadOnlyList<int> tileSpans,
        out int columns)
    {
        tileOrder = Array.Empty<int>();
        tileSpans = Array.Empty<int>();
        columns = 0;
        if (regionMap is null || encoderCount <= 0)
            return false;

        var centres = new List<(int Index, double X, double Y, double Height)>(encoderCount);
        for (var index = 0; index < encoderCount; index++)
        {
            var region = regionMap.Regions.FirstOrDefault(candidate => candidate.EncoderIndex == index);
            if (region is null)
                return false;
            var bounds = region.Bounds;
            centres.Add((index, bounds.X + (bounds.Width / 2), bounds.Y + (bounds.Height / 2), bounds.Height));
        }

        // Encoders whose centres lie within half an encoder's height of a row's first encoder
        // share that row.
        var rows = new List<List<(int Index, double X, double Y, double Height)>>();
        foreach (var centre in centres.OrderBy(centre => centre.Y))
        {
            var row = rows.LastOrDefault();
            if (row is null || Math.Abs(centre.Y - row[0].Y) > Math.Max(row[0].Height, centre.Height) / 2)
            {
                row = new List<(int Index, double X, double Y, double Height)>();
                rows.Add(row);
            }
            row.Add(centre);
        }

        columns = rows.Max(row => row.Count);
        var order = new List<int>(encoderCount);
        var spans = new List<int>(encoderCount);
        foreach (var row in rows)
        {
            // A shorter row stretches its cards so every row fills the same width.
            var span = Math.Max(1, columns / row.Count);
            foreach (var centre in row.OrderBy(centre => centre.X))
            {
                order.Add(centre.Index);
                spans.Add(span);
            }
        }

        tileOrder = order;
        tileSpans = spans;
        return true;
    }
}
