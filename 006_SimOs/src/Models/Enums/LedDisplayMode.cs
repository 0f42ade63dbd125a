namespace SimOs.Models.Enums;

/// <summary>
/// How an LED group divides its segments across its rev range.
/// </summary>
public enum LedDisplayMode
{
    /// <summary>Segments fill the rev range strictly left to right.</summary>
    LeftToRight,
    /// <summary>Segments fill from both ends of the rev range.</summary>
    Convergent,
}
