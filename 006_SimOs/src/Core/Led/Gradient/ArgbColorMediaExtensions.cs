/*
 * Converts colours between the project's ArgbColor and WPF's Media Color, copying alpha, red,
 * green and blue one for one, with nullable overloads.
 */
using MediaColor = System.Windows.Media.Color;

namespace SimOs.Core.Led.Gradient;

public static class ArgbColorMediaExtensions
{
    public static MediaColor ToMediaColor(this ArgbColor color) =>
        MediaColor.FromArgb(color.A, color.R, color.G, color.B);

    public static ArgbColor ToArgbColor(this MediaColor color) =>
        new(color.A, color.R, color.G, color.B);

    /// <summary>
    /// A null input gives null, and a present value goes through the non-null overload above.
    /// </summary>
    public static MediaColor? ToMediaColor(this ArgbColor? color) =>
        color?.ToMediaColor();

    public static ArgbColor? ToArgbColor(this MediaColor? color) =>
        color?.ToArgbColor();
}
