namespace SimOs.ViewModels.Led;

/// <summary>
/// LED Driver dropdown choice.
/// </summary>
public sealed record UltraLinkLightingChoice(int Value, string Label);
