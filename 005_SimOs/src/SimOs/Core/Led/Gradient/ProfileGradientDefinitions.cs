/*
 * Defines gradient directions and named gradient presets for LED colour.
 */
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;

namespace SimOs.Core.Led.Gradient;

public enum GradientDirection
{
    LeftToRight,
    RightToLeft,
    TopToBottom,
    BottomToTop,
    DiagonalTlBr,
    DiagonalTrBl,
    DiagonalBlTr,
    DiagonalBrTl,
    Custom,
}

public enum GradientPreset
{
    Custom,
    Rainbow,
    Fire,
    Ice,
    Sunrise,
    PurpleHaze,
    Forest,
    Ocean,
}
