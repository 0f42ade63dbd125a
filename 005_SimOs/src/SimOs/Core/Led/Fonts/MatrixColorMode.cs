/*
 * Chooses whether a LED matrix uses a solid or gradient colour.
 */
namespace SimOs.Core.Led.Fonts;

public enum MatrixColorMode
{
    Solid,
    Gradient,
}
