using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Sidebar composite: a base gradient/scene, with per-group solid overrides.
/// </summary>
public sealed record SidebarCompositeEffect : ILedEffect
{
    /// <summary>
    /// Base gradient definition applied to the selected groups.
    /// </summary>
    public GradientEffect? Gradient { get; init; }

    /// <summary>
    /// Optional explicit group selection for the base gradient.
    /// If null/empty, defaults to all groups with physical LEDs.
    /// </summary>
    public IReadOnlyList<string>? GradientGroups { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Per-group solid colors that override the base layer while enabled.
    /// </summary>
    public IReadOnlyDictionary<string, RgbColor> Overrides { get; init; }
        = new Dictionary<string, RgbColor>(StringComparer.OrdinalIgnoreCase);
}
