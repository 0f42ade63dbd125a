/*
 * Overlays an editor's previewed encoder mode onto driven encoders, alongside a committed lighting
 * snapshot.
 */
namespace SimOs.Core.Led.Encoders;

/// <summary>
/// Transient editor state layered over committed UltraLink metadata.
/// </summary>
public sealed record UltraLinkLightingPreview(
    UltraLinkLightingSnapshot Lighting,
    int EncoderIndex,
    int ModePosition)
{
    /// <summary>
    /// Only the matching encoder changes; ModePosition 0 becomes CurrentMode 1.
    /// </summary>
    public IReadOnlyList<UltraLinkDrivenEncoder> Apply(
        IEnumerable<UltraLinkDrivenEncoder> encoders) => encoders
            .Select(encoder => encoder.EncoderIndex != EncoderIndex
                ? encoder
                : encoder with
                {
                    CurrentMode = ModePosition + 1,
                })
            .ToArray();
}
