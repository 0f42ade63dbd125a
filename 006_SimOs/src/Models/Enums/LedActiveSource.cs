/*
 * Byte codes for which source drives the LEDs, with None as zero and System as three.
 */
namespace SimOs.Models.Enums;

public enum LedActiveSource : byte
{
    None = 0x00,
    SimOs = 0x01,
    SimHub = 0x02,
    System = 0x03
}
