/*
 * Byte-valued allocation policies, with Unrecognized as a value separate from Compact and Stable.
 */
namespace SimOs.Models.Data;

public enum UltraLinkAllocationPolicy : byte
{
    Compact = 0,
    Stable = 1,
    Unrecognized = 2
}
