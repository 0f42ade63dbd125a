/*
 * Builds a thumbnail scene of LED marks scaled to a given width and height. Groups with at least
 * one LED are collected across all clusters. Without a region map of usable size, every group
 * becomes a row of dots in an inset panel. Otherwise each group is drawn either at its normalized
 * positions projected onto the fitted artwork or as shapes from its matching LED regions. Groups
 * with neither go into a dot band above the artwork, which shrinks the space left for it. Lines,
 * LineUnits and FlowDots share one unit model: one unit per LED, GapUnits between groups, and a
 * new line for each cluster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SimOs.Core.Visualizer.Models;

namespace SimOs.Core.Led.Thumbnails;

internal static class LedThumbnailLayout
{
    private const double Margin = 8.0;
    private const double PanelInset = Margin * 2.0;
    /// <summary>
    /// Space between neighbouring groups on one line, measured in dot pitches.
    /// </summary>
    private const double GapUnits = 1.5;
    /// <summary>
    /// Each line of dots takes this many pitches of vertical space.
    /// </summary>
    private const double LineSpacing = 2.0;
    private const double PanelMaxPitch = 22.0;
    private const double BandMaxPitch = 12.0;
    private const double MinDotRadius = 2.5;
    private const double MaxDotRadius = 6.0;
    private const double SingleDotRadius = 5.0;

    public static LedThumbnailScene Create(LedMap map, DeviceRegionMap? regionMap, double width, double height)
    {
        var groups = map.Clusters
            .SelectMany(cluster => cluster.Groups.Select(group => (Cluster: cluster.Name, Group: group)))
            .Where(entry => entry.Group.GroupLedCount > 0)
            .ToList();
        // A missing map, or an image width or height that is zero, negative or not finite, gives
        // the panel layout. The panel is inset 16 on each side and the dots are inset 16 more. For
        // 200x100 the panel is (16,16,168,68) and the dots go in (32,32,136,36).
        if (regionMap == null || !HasUsableSize(regionMap))
        {
            var full = new Rect(PanelInset, PanelInset, width - PanelInset * 2.0, height - PanelInset * 2.0);
            var plot = Inflate(full, -PanelInset);
            return new LedThumbnailScene(null, full, FlowDots(groups, plot, PanelMaxPitch));
        }

        var marks = new List<LedThumbnailMark>();
        var fallback = new List<(string Cluster, LedGroup Group)>();
        // Keys have the form "cluster.group" and must be unique, since ToDictionary throws on a
        // duplicate. Each group keeps only LED-type regions whose id names it.
        var regionsByGroup = groups.ToDictionary(
            entry => Key(entry.Cluster, entry.Group),
            entry => regionMap.Regions.Where(region =>
                IsLedRegion(region) &&
                Matches(region.LedGroupId, entry.Cluster, entry.Group.Name)).ToList());
        foreach (var (cluster, group) in groups)
        {
            // A group falls back to the dot band only when it has no valid positions and no
            // matching region.
            if (!HasNormalizedPositions(group) &&
                regionsByGroup[Key(cluster, group)].Count == 0)
                fallback.Add((cluster, group));
        }

        // The whole target minus Margin on every side.
        var artworkArea = new Rect(Margin, Margin, width - PanelInset, height - PanelInset);
        IReadOnlyList<LedThumbnailMark> fallbackMarks = Array.Empty<LedThumbnailMark>();
        if (fallback.Count > 0)
        {
            // Pitch is the width divided by the widest line, capped at 12. For groups of 8 and 4
            // LEDs in one cluster there are 13.5 units; at width 184 that is about 13.6, so the
            // pitch is 12. One line then makes a band 24 high, and the artwork starts 32 lower.
            var pitch = Math.Min(BandMaxPitch, artworkArea.Width / MaxLineUnits(fallback));
            var fallbackHeight = Lines(fallback).Count * LineSpacing * pitch;
            fallbackMarks = FlowDots(
                fallback,
                new Rect(artworkArea.X, artworkArea.Y, artworkArea.Width, fallbackHeight),
                pitch);
            artworkArea = new Rect(
                artworkArea.X,
                artworkArea.Y + fallbackHeight + Margin,
                artworkArea.Width,
                Math.Max(1.0, artworkArea.Height - fallbackHeight - Margin));
        }

        // The artwork keeps the image's aspect ratio and is centred in what space remains.
        var artwork = Fit(regionMap.NativeImageSize.Width, regionMap.NativeImageSize.Height, artworkArea);
        foreach (var (cluster, group) in groups)
        {
            var key = Key(cluster, group);
            // Valid positions take precedence, so the group's regions are ignored even when some
            // exist.
            if (HasNormalizedPositions(group))
            {
                var centers = group.Positions.Select(position => Project(position.X, position.Y, artwork)).ToArray();
                var radius = DotRadius(centers);
                for (var index = 0; index < centers.Length; index++)
                    marks.Add(Dot(key, group.LogicalStart + index, centers[index], radius));
                continue;
            }

            foreach (var region in regionsByGroup[key])
                marks.Add(RegionMark(key, group, region, artwork));
        }

        // Fallback dots are appended after the artwork marks. This scene carries an artwork
        // rectangle and no panel, the reverse of the panel case.
        return new LedThumbnailScene(artwork, null, marks.Concat(fallbackMarks).ToList());
    }

    private static string Key(string cluster, LedGroup group)
        => $"{cluster}.{group.Name}";

    private static bool HasUsableSize(DeviceRegionMap regionMap)
        => double.IsFinite(regionMap.NativeImageSize.Width)
        && double.IsFinite(regionMap.NativeImageSize.Height)
        && regionMap.NativeImageSize.Width > 0.0
        && regionMap.NativeImageSize.Height > 0.0;

    private static bool IsLedRegion(DeviceRegion region)
        => !string.IsNullOrEmpty(region.LedGroupId) &&
           region.Type is RegionType.Led or RegionType.LedButton or RegionType.LedEncoder or RegionType.LedEncoderRing;

    /// <summary>
    /// A region id matches on the bare group name or on "cluster.group", ignoring case.
    /// </summary>
    private static bool Matches(string? regionGroupId, string cluster, string group)
        => string.Equals(regionGroupId, group, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(regionGroupId, $"{cluster}.{group}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every position must be finite and lie within 0 to 1 on both axes.
    /// </summary>
    private static bool HasNormalizedPositions(LedGroup group)
        => group.HasPositions &&
           group.Positions.All(position =>
               double.IsFinite(position.X) && double.IsFinite(position.Y) &&
               position.X is >= 0.0 and <= 1.0 && position.Y is >= 0.0 and <= 1.0);

    /// <summary>
    /// A negative amount shrinks the rectangle. Width and height never drop below 1.
    /// </summary>
    private static Rect Inflate(Rect rect, double amount)
        => new(
            rect.X - amount,
            rect.Y - amount,
            Math.Max(1.0, rect.Width + 2.0 * amount),
            Math.Max(1.0, rect.Height + 2.0 * amount));

    private static Rect Fit(double sourceWidth, double sourceHeight, Rect area)
    {
        // The smaller ratio is used so the whole image fits. A 400x200 source in a 100x100 area
        // scales by 0.25 to 100x50 and is offset 25 down.
        var scale = Math.Min(area.Width / sourceWidth, area.Height / sourceHeight);
        var width = sourceWidth * scale;
        var height = sourceHeight * scale;
        return new Rect(
            area.X + (area.Width - width) / 2.0,
            area.Y + (area.Height - height) / 2.0,
            width,
            height);
    }

    private static Point Project(double x, double y, Rect artwork)
        => new(artwork.X + x * artwork.Width, artwork.Y + y * artwork.Height);

    /// <summary>
    /// Compares every pair of points and uses 0.38 of the closest spacing, clamped to 2.5 through
    /// 6. A spacing of 10 gives 3.8. With fewer than two points the radius is 5, and coincident
    /// points give 2.5.
    /// </summary>
    private static double DotRadius(IReadOnlyList<Point> centers)
    {
        var minimum = double.PositiveInfinity;
        for (var left = 0; left < centers.Count; left++)
        {
            for (var right = left + 1; right < centers.Count; right++)
                minimum = Math.Min(minimum, (centers[left] - centers[right]).Length);
        }
        return double.IsPositiveInfinity(minimum)
            ? SingleDotRadius
            : Math.Clamp(minimum * 0.38, MinDotRadius, MaxDotRadius);
    }

    private static LedThumbnailMark Dot(string key, int led, Point center, double radius)
        => new(key, led, 1, LedThumbnailMarkShape.Dot, center,
            new Rect(center.X - radius, center.Y - radius, radius * 2.0, radius * 2.0), null);

    private static LedThumbnailMark RegionMark(
        string key,
        LedGroup group,
        DeviceRegion region,
        Rect artwork)
    {
        var bounds = region.Bounds;
        // Region bounds are normalized to the artwork. Negative sizes are clamped to zero.
        var topLeft = Project(bounds.X, bounds.Y, artwork);
        var extents = new Rect(
            topLeft.X,
            topLeft.Y,
            Math.Max(0.0, bounds.Width * artwork.Width),
            Math.Max(0.0, bounds.Height * artwork.Height));
        var center = new Point(
            extents.X + extents.Width / 2.0,
            extents.Y + extents.Height / 2.0);

        switch (region.Shape)
        {
            case RegionShape.Circle:
                // A valid radius is scaled by the artwork width. Otherwise the radius is half the
                // smaller side of the extents.
                var radius = bounds.Radius is { } value && double.IsFinite(value) && value > 0.0
                    ? value * artwork.Width
                    : Math.Min(extents.Width, extents.Height) / 2.0;
                // Region marks cover the whole group, from LogicalStart for GroupLedCount LEDs,
                // not a single LED.
                return new LedThumbnailMark(key, group.LogicalStart, group.GroupLedCount,
                    LedThumbnailMarkShape.Circle, center, new Rect(
                        center.X - radius, center.Y - radius, radius * 2.0, radius * 2.0), null);
            // A polygon with fewer than three points, or none, falls through to the rectangle
            // case.
            case RegionShape.Polygon when bounds.Points is { Count: >= 3 } points:
                var projected = points.Select(point =>
                    Project(point.X, point.Y, artwork)).ToArray();
                return new LedThumbnailMark(key, group.LogicalStart, group.GroupLedCount,
                    LedThumbnailMarkShape.Polygon, center, extents, projected);
            case RegionShape.Ellipse:
                return new LedThumbnailMark(key, group.LogicalStart, group.GroupLedCount,
                    LedThumbnailMarkShape.Ellipse, center, extents, null);
            default:
                return new LedThumbnailMark(key, group.LogicalStart, group.GroupLedCount,
                    LedThumbnailMarkShape.Rectangle, center, extents, null);
        }
    }

    private static List<List<(string Cluster, LedGroup Group)>> Lines(
        IReadOnlyList<(string Cluster, LedGroup Group)> groups)
    {
        var lines = new List<List<(string Cluster, LedGroup Group)>>();
        foreach (var entry in groups)
        {
            // Only consecutive entries with the same cluster name, compared ordinally, share a
            // line.
            if (lines.Count == 0 ||
                !string.Equals(lines[^1][0].Cluster, entry.Cluster, StringComparison.Ordinal))
                lines.Add([]);
            lines[^1].Add(entry);
        }
        return lines;
    }

    /// <summary>
    /// Groups of 8 and 4 LEDs give 8 + 4 + 1.5 = 13.5 units.
    /// </summary>
    private static double LineUnits(IReadOnlyList<(string Cluster, LedGroup Group)> line)
        => line.Sum(entry => entry.Group.GroupLedCount) + GapUnits * (line.Count - 1);

    private static double MaxLineUnits(IReadOnlyList<(string Cluster, LedGroup Group)> groups)
        => Lines(groups).Max(LineUnits);

    private static List<LedThumbnailMark> FlowDots(
        IReadOnlyList<(string Cluster, LedGroup Group)> groups,
        Rect area,
        double maxPitch)
    {
        var marks = new List<LedThumbnailMark>();
        if (groups.Count == 0) return marks;
        var lines = Lines(groups);
        // Pitch is bounded by the widest line, by the total height at two pitches per line, and by
        // maxPitch. In a 136x36 panel with one 13.5-unit line, 136/13.5 ≈ 10.07 beats 18 and 22.
        var pitch = Math.Min(maxPitch, Math.Min(area.Width / MaxLineUnits(groups), area.Height / (lines.Count * LineSpacing)));
        var radius = pitch * 0.38;
        var half = pitch / 2.0;
        var lineHeight = pitch * LineSpacing;
        // Lines are centred vertically, and y is the centre of the first line.
        var y = area.Y + (area.Height - lines.Count * lineHeight) / 2.0 + lineHeight / 2.0;
        foreach (var line in lines)
        {
            // Each line is centred horizontally, and the first dot centre sits half a pitch in.
            var x = area.X + (area.Width - LineUnits(line) * pitch) / 2.0 + half;
            foreach (var (cluster, group) in line)
            {
                var key = Key(cluster, group);
                for (var index = 0; index < group.GroupLedCount; index++)
                {
                    marks.Add(Dot(key, group.LogicalStart + index, new Point(x, y), radius));
                    x += pitch;
                }
                // A gap follows every group, so the next group starts 1.5 pitches further on.
                x += GapUnits * pitch;
            }
            y += lineHeight;
        }
        return marks;
    }
}
