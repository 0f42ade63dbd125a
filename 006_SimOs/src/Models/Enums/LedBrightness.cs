namespace SimOs.Models.Enums;

/// <summary>
/// Wheel-wide LED brightness palette.
/// </summary>
public enum LedBrightness : byte
{
    /// <summary>
    /// The member values are raw brightness levels written to the wheel, not positions in a list;
    /// Asetek (7) sorts below Low.
    /// </summary>
    Low = 8,
    Medium = 25,
    High = 45,
    Asetek = 7
}
