using System.Text.Json.Serialization;
using SimOs.Core.Visualizer;
using System.Windows;

namespace SimOs.Core.Visualizer.Models;

public sealed class DeviceRegionMap
{
    [JsonPropertyName("deviceType")]
    public required string DeviceType { get; init; }

    [JsonPropertyName("imageAsset")]
    public required string ImageAsset { get; init; }

    [JsonPropertyName("nativeImageSize")]
    public required ImageSize NativeImageSize { get; init; }

    [JsonPropertyName("regions")]
    public required IReadOnlyList<DeviceRegion> Regions { get; init; }
}

/// <summary>
/// Width and height are the native pixel size of the device image, used as given.
/// </summary>
public sealed class ImageSize
{
    [JsonPropertyName("width")]
    public double Width { get; init; }

    [JsonPropertyName("height")]
    public double Height { get; init; }

    public Size ToSize() => new(Width, Height);
}

/// <summary>
/// This is one clickable area of the device picture. Type, group id and offset decide how the LED
/// editor selects and colors it.
/// </summary>
public sealed class DeviceRegion
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("type")]
    public required RegionType Type { get; init; }

    [JsonPropertyName("shape")]
    public required RegionShape Shape { get; init; }

    [JsonPropertyName("bounds")]
    public required RegionBounds Bounds { get; init; }

    [JsonPropertyName("buttonNumber")]
    public int? ButtonNumber { get; init; }

    [JsonPropertyName("ledGroupId")]
    public string? LedGroupId { get; init; }

    /// <summary>
    /// Logical LED clusters may contain more than one available LED index. Keep this in
    /// memory for reference/rendering, but do not serialize stale fallback indexes back
    /// to the authored image maps on save.
    /// </summary>
    [JsonIgnore]
    public int? LedOffset { get; init; }

    [JsonPropertyName("encoderIndex")]
    public int? EncoderIndex { get; init; }

    [JsonPropertyName("label")]
    public string? Label { get; init; }

    [JsonPropertyName("tooltip")]
    public string? Tooltip { get; init; }

    [JsonPropertyName("visibilityCondition")]
    public RegionVisibilityCondition? VisibilityCondition { get; init; }

    /// <summary>
    /// Relative path to the device visual spec file that generated this region.
    /// Only populated in in-game source maps (RenderSource = false).
    /// </summary>
    [JsonPropertyName("sourcePath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourcePath { get; init; }

    /// <summary>
    /// Match tolerance value between 0.0 and 1.0 for region-image matching.
    /// Only populated in in-game source maps (RenderSource = false).
    /// </summary>
    [JsonPropertyName("sourceTolerance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SourceTolerance { get; init; }
}
