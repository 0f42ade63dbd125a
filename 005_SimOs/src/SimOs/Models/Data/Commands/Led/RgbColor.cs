using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Led;

/// <summary>
/// Packed sequential layout keeps the struct at three bytes, in red, green, blue order.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct RgbColor
{
    /// <summary>
    /// All defaults, like default(RgbColor), give black (0,0,0).
    /// </summary>
    public RgbColor(byte r = 0, byte g = 0, byte b = 0)
    {
        Red = r;
        Green = g;
        Blue = b;
    }

    public byte Red { get; init; }

    public byte Green { get; init; }

    public byte Blue { get; init; }

    public override string ToString() => $"RgbColor<({Red},{Green},{Blue})>";
}
