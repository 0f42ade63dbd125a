/*
 * Clamps a device region map's numeric fields into fixed ranges: bounds values into 0..1, button
 * numbers into 0..128 and encoder indexes into 0..10. Normalize walks the regions, NormalizeRegion
 * clamps button and encoder values, and NormalizeBounds handles the bounds. Each clamp appends a
 * readable line to one shared normalizations list. Objects are copied only when something changed,
 * so untouched regions, bounds and maps come back as the same instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Core.Visualizer.Models;

namespace SimOs.Core.Visualizer.Migration;

/// <summary>
/// Map is the input instance itself when nothing was clamped. Normalizations holds one entry per
/// clamped field, in region order.
/// </summary>
public sealed record RegionMapFieldInvariantResult(DeviceRegionMap Map, IReadOnlyList<string> Normalizations);

public static class RegionMapFieldInvariants
{
    public const double BoundsMinimum = 0d;
    public const double BoundsMaximum = 1d;
    public const int ButtonNumberMinimum = 0;
    public const int ButtonNumberMaximum = 128;
    public const int EncoderIndexMinimum = 0;
    public const int EncoderIndexMaximum = 10;

    /// <summary>
    /// The region list is copied only at the first changed region. For example, if only region 2 of
    /// 5 changes, the copy is made at i = 2, and regions 0, 1, 3 and 4 keep their original
    /// references.
    /// </summary>
    public static RegionMapFieldInvariantResult Normalize(DeviceRegionMap map)
    {
        ArgumentNullException.ThrowIfNull(map);

        var normalizations = new List<string>();
        var regions = map.Regions;
        List<DeviceRegion> normalizedRegions = null;
        for (var i = 0; i < regions.Count; i++)
        {
            var normalized = NormalizeRegion(regions[i], normalizations);
            if (!ReferenceEquals(normalized, regions[i]))
            {
                // Copying the whole list keeps earlier unchanged regions at their indexes before
                // the changed one is overwritten.
                normalizedRegions ??= regions.ToList();
                normalizedRegions[i] = normalized;
            }
        }

        if (normalizedRegions == null)
        {
            return new RegionMapFieldInvariantResult(map, normalizations);
        }

        // Only DeviceType, ImageAsset, NativeImageSize and the normalized Regions are set on the
        // rebuilt map.
        return new RegionMapFieldInvariantResult(
            new DeviceRegionMap
            {
                DeviceType = map.DeviceType,
                ImageAsset = map.ImageAsset,
                NativeImageSize = map.NativeImageSize,
                Regions = normalizedRegions
            },
            normalizations);
    }

    /// <summary>
    /// Null ButtonNumber or EncoderIndex values are left null. Example: ButtonNumber 200 becomes
    /// 128 and logs "ButtonNumber 200 -&gt; 128". The original region is returned when no field
    /// changed.
    /// </summary>
    private static DeviceRegion NormalizeRegion(DeviceRegion region, List<string> normalizations)
    {
        var bounds = NormalizeBounds(region.Id, region.Bounds, normalizations);
        var changed = !ReferenceEquals(bounds, region.Bounds);

        var buttonNumber = region.ButtonNumber;
        if (buttonNumber is int button)
        {
            var clampedButton = Math.Clamp(button, ButtonNumberMinimum, ButtonNumberMaximum);
            if (clampedButton != button)
            {
                normalizations.Add($"Region '{region.Id}': ButtonNumber {button} -> {clampedButton}");
                buttonNumber = clampedButton;
                changed = true;
            }
        }

        var encoderIndex = region.EncoderIndex;
        if (encoderIndex is int encoder)
        {
            var clampedEncoder = Math.Clamp(encoder, EncoderIndexMinimum, EncoderIndexMaximum);
            if (clampedEncoder != encoder)
            {
                normalizations.Add($"Region '{region.Id}': EncoderIndex {encoder} -> {clampedEncoder}");
                encoderIndex = clampedEncoder;
                changed = true;
            }
        }

        if (!changed)
        {
            return region;
        }

        // Every property besides bounds, button number and encoder index is copied from the
        // original unchanged.
        return new DeviceRegion
        {
            Id = region.Id,
            Type = region.Type,
            Shape = region.Shape,
            Bounds = bounds,
            ButtonNumber = buttonNumber,
            LedGroupId = region.LedGroupId,
            EncoderIndex = encoderIndex,
            Label = region.Label,
            Tooltip = region.Tooltip,
            VisibilityCondition = region.VisibilityCondition,
            SourcePath = region.SourcePath,
            SourceTolerance = region.SourceTolerance
        };
    }

    /// <summary>
    /// Radius is clamped only when it has a value, and Points are passed through by reference
    /// without clamping. Example: X -0.05 becomes 0 and Width 1.2 becomes 1, which yields one log
    /// entry each.
    /// </summary>
    private static RegionBounds NormalizeBounds(string regionId, RegionBounds bounds, List<string> normalizations)
    {
        var x = bounds.X;
        var y = bounds.Y;
        var width = bounds.Width;
        var height = bounds.Height;
        var radius = bounds.Radius;
        var changed = false;

        if (Clamp01(x, out var clampedX))
        {
            normalizations.Add($"Region '{regionId}': Bounds.X {x} -> {clampedX}");
            x = clampedX;
            changed = true;
        }

        if (Clamp01(y, out var clampedY))
        {
            normalizations.Add($"Region '{regionId}': Bounds.Y {y} -> {clampedY}");
            y = clampedY;
            changed = true;
        }

        if (Clamp01(width, out var clampedWidth))
        {
            normalizations.Add($"Region '{regionId}': Bounds.Width {width} -> {clampedWidth}");
            width = clampedWidth;
            changed = true;
        }

        if (Clamp01(height, out var clampedHeight))
        {
            normalizations.Add($"Region '{regionId}': Bounds.Height {height} -> {clampedHeight}");
            height = clampedHeight;
            changed = true;
        }

        if (radius is double radiusValue && Clamp01(radiusValue, out var clampedRadius))
        {
            normalizations.Add($"Region '{regionId}': Bounds.Radius {radiusValue} -> {clampedRadius}");
            radius = clampedRadius;
            changed = true;
        }

        if (!changed)
        {
            return bounds;
        }

        return new RegionBounds
        {
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Radius = radius,
            Points = bounds.Points
        };
    }

    /// <summary>
    /// Returns true when clamping altered the value. A NaN input stays NaN but still counts as
    /// changed, because NaN never equals itself.
    /// </summary>
    private static bool Clamp01(double value, out double clamped)
    {
        clamped = Math.Clamp(value, BoundsMinimum, BoundsMaximum);
        return !(clamped == value);
    }
}
