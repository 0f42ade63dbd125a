namespace SimOs.Core.Led.Palettes;

/// <summary>
/// Controls how a color palette is applied to a cluster.
/// </summary>
public sealed record PaletteApplyOptions
{
    /// <summary>
    /// Gets a value indicating whether palette colors should be applied in a positional order 
    /// based on the cluster's layout (default: true).
    /// </summary>
    public bool MapByPosition { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether the palette colors should be cycled if the cluster 
    /// contains more LEDs than the palette provides colors (default: false).
    /// </summary>
    public bool CycleIfShorter { get; init; } = false;
}
