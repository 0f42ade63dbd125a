/*
 * Holds a color as alpha, red, green and blue bytes, and packs or unpacks it as one 0xAARRGGBB
 * int.
 */
namespace SimOs.Core.Led.Gradient;

/// <summary>
/// Immutable ARGB color value.
/// </summary>
public readonly record struct ArgbColor(byte A, byte R, byte G, byte B)
{
    /// <summary>Pack as 0xAARRGGBB integer.</summary>
    public int ToArgbInt() => (A << 24) | (R << 16) | (G << 8) | B;
    public static ArgbColor FromRgb(byte r, byte g, byte b) => new(255, r, g, b);
    public static ArgbColor FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    /// <summary>
    /// The masks drop sign-extended bits, so -65536 (0xFFFF0000) gives A=255, R=255, G=0, B=0.
    /// </summary>
    public static ArgbColor FromArgbInt(int value) => new(
        (byte)((value >> 24) & 0xFF), (byte)((value >> 16) & 0xFF),
        (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF));
}
