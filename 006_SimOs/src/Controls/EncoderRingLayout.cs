namespace SimOs.Controls;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using SimOs.Core.Visualizer.Models;
using Resources.Strings;

/// <summary>
/// Derives the segmented encoder ring's clickable geometry from the encoder ring region. The center disc
/// becomes a dedicated <c>led_encoder_ring</c> hub target; the 8 outer arcs become 8 separate <c>led</c>
/// segments (<see cref="DeviceRegion.LedOffset"/> distinguishes them).
/// </summary>
internal sealed class EncoderRingLayout
{
    /// <summary>
    /// Proportions of the ring artwork:
    /// <list type="bullet">
    /// <item><description><see cref="SegmentRingRadiusFraction"/>: radius of the segments' circle as a
    /// fraction of the ring's radius.</description></item>
    /// <item><description><see cref="HubRadiusFraction"/>: the center disc's radius as a fraction of the
    /// segments' circle radius.</description></item>
    /// <item><description><see cref="HubRiseFraction"/>: how far the center disc's center sits above the
    /// ring's center, as a fraction of the ring's radius.</description></item>
    /// </list>
    /// </summary>
    public const double SegmentRingRadiusFraction = 0.84;
    public const double HubRadiusFraction = 0.33;
    public const double HubRiseFraction = 0.145;
    private const double FlatteningTolerance = 0.5;

    /// <summary>
    /// Keyed weakly on the region instance, so a layout lives only as long as its ring region and
    /// is built once per instance; the image size passed on later calls for the same instance is
    /// ignored.
    /// </summary>
    private static readonly ConditionalWeakTable<DeviceRegion, EncoderRingLayout> Cache = new();

    private EncoderRingLayout(DeviceRegion hub, IReadOnlyList<DeviceRegion> segments)
    {
        Hub = hub;
        Segments = segments;
    }

    public DeviceRegion Hub { get; }
    public IReadOnlyList<DeviceRegion> Segments { get; }

    /// <summary>Gets (or, for a region instance not seen before, builds and caches) the split-out hub and
    /// 8 segment regions for <paramref name="ring"/>, given the profile's native image size.</summary>
    public static EncoderRingLayout For(DeviceRegion ring, ImageSize nativeImageSize)
    {
        ArgumentNullException.ThrowIfNull(ring);
        ArgumentNullException.ThrowIfNull(nativeImageSize);

        // The factory runs only when this ring instance has no cached layout yet.
        return Cache.GetValue(ring, (key) => Build(key, nativeImageSize));
    }

    private static EncoderRingLayout Build(DeviceRegion ring, ImageSize nativeImageSize)
    {
        var width = nativeImageSize.Width;
        var height = nativeImageSize.Height;
        // A missing, infinite or non-positive image size falls back to 1 by 1, which treats the
        // region's normalized bounds as pixels and avoids dividing by zero below.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0d || height <= 0d)
        {
            width = 1d;
            height = 1d;
        }

        var bounds = ring.Bounds;
        // Geometry is kept in pixel coordinates private to this class; only the regions published from
        // here are normalized 0..1.
        var radius = (bounds.Radius * width) ?? (Math.Min(bounds.Width * width, bounds.Height * height) / 2d);
        var sectorRadius = radius * SegmentRingRadiusFraction;
        // With a 50 pixel ring: segment circle 50 × 0.84 = 42, hub radius 42 × 0.33 ≈ 13.9.
        var hubRadius = sectorRadius * HubRadiusFraction;
        var ringCenterPixel = new Point(bounds.Center.X * width, bounds.Center.Y * height);
        var sectorCenterPixel = ringCenterPixel;
        // The hub disc's center is the sector center moved up (smaller Y is up) by the hub's rise fraction
        // of the ring's radius.
        var hubCenterPixel = new Point(sectorCenterPixel.X, sectorCenterPixel.Y - (radius * HubRiseFraction));

        // Published bounds are normalized back to 0..1.
        var hubBounds = new RegionBounds
        {
            X = (hubCenterPixel.X - hubRadius) / width,
            Y = (hubCenterPixel.Y - hubRadius) / height,
            Width = (2d * hubRadius) / width,
            Height = (2d * hubRadius) / height,
            Radius = hubRadius / width,
        };

        // The hub keeps the ring's group, encoder, label and visibility so it acts for the same
        // encoder as the ring.
        var hub = new DeviceRegion
        {
            Id = ring.Id + ".hub",
            Type = RegionType.LedEncoderRing,
            Shape = RegionShape.Circle,
            Bounds = hubBounds,
            LedGroupId = ring.LedGroupId,
            EncoderIndex = ring.EncoderIndex,
            Label = ring.Label,
            Tooltip = ring.Tooltip,
            VisibilityCondition = ring.VisibilityCondition,
        };

        // One uniform scale maps the artwork's coordinate box onto the ring, centered at the ring center.
        var scale = sectorRadius / 773.7;
        // Order matters: move the artwork's center to the origin, scale it, then move it onto the
        // ring center; swapping the steps would scale the offsets too.
        var geometryTransform = new TransformGroup();
        geometryTransform.Children.Add(new TranslateTransform(-775.78, -775.78));
        geometryTransform.Children.Add(new ScaleTransform(scale, scale));
        geometryTransform.Children.Add(new TranslateTransform(ringCenterPixel.X, ringCenterPixel.Y));
        // Frozen because the same transform is shared by all eight cloned geometries.
        geometryTransform.Freeze();

        var segments = new List<DeviceRegion>(8);
        for (var i = 0; i < 8; i++)
        {
            // Cloned so the shared artwork geometry is never given this ring's transform.
            var geometry = UltraLinkRotaryArtwork.Segments[i].Clone();
            geometry.Transform = geometryTransform;

            var points = Outline(geometry).Select(point => new NormalizedPoint
            {
                X = point.X / width,
                Y = point.Y / height,
            }).ToList();

            // The bounding box comes from the flattened outline, which already has the transform
            // applied, so it matches the published polygon.
            var left = points.Min(point => point.X);
            var top = points.Min(point => point.Y);
            var right = points.Max(point => point.X);
            var bottom = points.Max(point => point.Y);

            segments.Add(new DeviceRegion
            {
                Id = $"{ring.Id}.led{i + 1}",
                Type = RegionType.Led,
                Shape = RegionShape.Polygon,
                Bounds = new RegionBounds
                {
                    X = left,
                    Y = top,
                    Width = right - left,
                    Height = bottom - top,
                    Points = points,
                },
                LedGroupId = ring.LedGroupId,
                LedOffset = i,
                EncoderIndex = ring.EncoderIndex,
                Tooltip = string.Format(
                    CultureInfo.CurrentCulture,
                    DeviceLedStrings.Visualizer_EncoderRingSegment_TooltipFormat,
                    ring.Label ?? ring.LedGroupId ?? ring.Id,
                    i + 1),
                VisibilityCondition = ring.VisibilityCondition,
            });
        }

        return new EncoderRingLayout(hub, segments);
    }

    private static IEnumerable<Point> Outline(Geometry geometry)
    {
        // Absolute tolerance in pixels: the outline stays within half a pixel of the curves
        // whatever the ring size.
        var flattened = geometry.GetFlattenedPathGeometry(FlatteningTolerance, ToleranceType.Absolute);
        foreach (var figure in flattened.Figures)
        {
            yield return figure.StartPoint;
            foreach (var segment in figure.Segments)
            {
                // After flattening only line segments are expected; any other segment type adds no
                // points.
                switch (segment)
                {
                    case PolyLineSegment poly:
                        foreach (var point in poly.Points)
                        {
                            yield return point;
                        }

                        break;
                    case LineSegment line:
                        yield return line.Point;
                        break;
                }
            }
        }
    }
}
