/*
 * Byte codes for the right and left clutch starting at one, so the default zero names neither
 * side.
 */
namespace SimOs.Models.Enums;

public enum Clutch : byte
{
    Right = 0x01,
    Left  = 0x02
}
