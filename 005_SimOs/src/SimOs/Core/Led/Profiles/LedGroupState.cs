using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Profiles;

/// <summary>
/// Represents the state of an LED group.
/// </summary>
public sealed record LedGroupState
{
    /// <summary>
    /// Gets the color of the group.
    /// </summary>
    public RgbColor Color { get; init; }

    /// <summary>
    /// Gets the individual colors for each LED in the group.
    /// </summary>
    public IReadOnlyList<RgbColor> PerLedColors { get; init; } = [];

    /// <summary>
    /// Gets a value indicating whether the group is enabled or not.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
}
