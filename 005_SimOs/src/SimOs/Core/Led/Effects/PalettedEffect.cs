using SimOs.Core.Led.Palettes;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Assigns each logical LED a color from a palette catalog.
/// </summary>
public sealed record PalettedEffect : ILedEffect
{
    /// <summary>
    /// Required, so every instance names a palette; the record itself never checks that the id
    /// exists in the catalog.
    /// </summary>
    public required Guid PaletteId { get; init; }
    public PaletteApplyOptions Options { get; init; } = new();
}
