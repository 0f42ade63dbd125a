/*
 * Lists racing flag types and the patterns used to show them.
 */
namespace SimOs.Core.Dashboard.Flags;

public enum FlagType
{
    None,
    Green,
    Yellow,
    Blue,
    White,
    Black,
    Red,
    Orange,
    Checkered,
    Debris,
    Disqualification,
    Furled,
}

public enum FlagPattern
{
    Solid,
    Flash,
    Checkered,
    Segmented,
    Pulse,
    Alternating,
    Cross,
}
