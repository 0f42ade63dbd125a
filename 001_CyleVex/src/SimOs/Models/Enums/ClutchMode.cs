namespace SimOs.Models.Enums;

/// <summary>
/// Clutch engagement mode.
/// </summary>
public enum ClutchMode : byte
{
    /// <summary>
    /// Mode not known.
    /// </summary>
    Unknown = 255,

    Combined = 0,

    Separate = 1,

    /// <summary>
    /// Automatic clutch.
    /// </summary>
    Auto = 2,

    Launch = 3,

    Button = 4,

    /// <summary>
    /// No clutch.
    /// </summary>
    None = 5,
}
