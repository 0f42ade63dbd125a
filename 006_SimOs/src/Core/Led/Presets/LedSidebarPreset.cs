using System.Text.Json.Serialization;
using SimOs.Core.Led.Gradient;
using GradientStop = SimOs.Core.Led.Gradient.GradientStop;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Presets;

/// <summary>
/// A user-saved section in the LED sidebar's "Saved" group
/// (detailed-design §3.6.1, §5.1). Either a solid colour or a gradient preset,
/// persisted by <c>LedSidebarPresetStore</c> and applied from its swatch's
/// context menu.
/// </summary>
public sealed record LedSidebarPreset
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("kind")]
    public required LedSidebarPresetKind Kind { get; init; }

    /// <summary>Set iff <see cref="Kind"/> is <see cref="LedSidebarPresetKind.Solid"/>.</summary>
    [JsonPropertyName("color")]
    public RgbColor? Color { get; init; }

    /// <summary>Set iff <see cref="Kind"/> is <see cref="LedSidebarPresetKind.Gradient"/>.</summary>
    [JsonPropertyName("stops")]
    public IReadOnlyList<GradientStop>? Stops { get; init; }

    /// <summary>Set iff <see cref="Kind"/> is <see cref="LedSidebarPresetKind.Gradient"/>.</summary>
    [JsonPropertyName("direction")]
    public GradientDirection Direction { get; init; }

    /// <summary>Set iff <see cref="Kind"/> is <see cref="LedSidebarPresetKind.Gradient"/> and <see cref="Direction"/> is Custom.</summary>
    [JsonPropertyName("customAngleDegrees")]
    public double CustomAngleDegrees { get; init; }
}
