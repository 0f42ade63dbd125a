namespace SimOs.Models.Enums;

/// <summary>
/// Point-of-view hat direction, in hundredths of a degree clockwise from up.
/// </summary>
public enum PovDirection
{
    /// <summary>The hat is not pressed.</summary>
    Center = -1,

    /// <summary>
    /// Values are hundredths of a degree, so 4500 is 45°. Each step of the eight-way hat adds 4500.
    /// </summary>
    Up = 0,

    UpRight = 4500,

    Right = 9000,

    DownRight = 13500,

    Down = 18000,

    DownLeft = 22500,

    Left = 27000,

    UpLeft = 31500
}
