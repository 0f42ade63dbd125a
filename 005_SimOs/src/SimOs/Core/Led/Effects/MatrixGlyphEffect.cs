/*
 * Immutable settings for a matrix glyph LED effect: a required font and color, a source property
 * that defaults to Telemetry.Gear, a color mode that defaults to Solid, and an optional gradient.
 */
using SimOs.Core.Led.Fonts;
using SimOs.Core.Led.Gradient;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

public sealed record MatrixGlyphEffect : ILedEffect
{
    public required MatrixFontDefinition Font { get; init; }

    public string SourceProperty { get; init; } = "Telemetry.Gear";

    public MatrixColorMode ColorMode { get; init; } = MatrixColorMode.Solid;

    public required RgbColor Color { get; init; }

    public RgbColor GradientEndColor { get; init; }

    public GradientDefinition? Gradient { get; init; }
}
