namespace SimOs.ViewModels.Led;

/// <summary>The effect kinds a rule editor offers; Unsupported stands for an effect no editor handles.</summary>
public enum EffectType
{
    Solid,
    Flash,
    Pulse,
    Gradient,
    PerLedColors,
    FlagColorMap,
    RpmBar,
    MatrixGlyph,
    Unsupported,
}
