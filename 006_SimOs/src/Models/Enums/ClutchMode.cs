/*
 * Byte-valued clutch modes; Unknown is 0xFF, outside the 0x00–0x05 range.
 */
namespace SimOs.Models.Enums;

public enum ClutchMode : byte
{
    Unknown = 0xFF,
    Combined = 0x00,
    Separate = 0x01,
    Auto = 0x02,
    Launch = 0x03,
    Button = 0x04,
    None = 0x05
}
