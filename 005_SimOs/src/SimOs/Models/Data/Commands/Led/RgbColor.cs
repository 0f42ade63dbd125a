/*
 * Immutable three-byte colour value; sequential layout with packing 1 keeps R, G and B adjacent
 * with no padding.
 */
using System.Runtime.InteropServices;

namespace SimOs.Models.Data.Commands.Led;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct RgbColor
{
    public RgbColor(byte r = 0, byte g = 0, byte b = 0)
    {
        R = r;
        G = g;
        B = b;
    }

    public byte R { get; init; }

    public byte G { get; init; }

    public byte B { get; init; }

    public override string ToString() => $"RgbColor<({R},{G},{B})>";
}
