/*
 * Type codes with explicit values 0 to 5, so a raw integer casts directly to its member.
 */
namespace SimOs.Core.GameTelemetry.IRacing;

public enum IRacingVariableType
{
    Char = 0,
    Bool = 1,
    Int = 2,
    BitField = 3,
    Float = 4,
    Double = 5,
}
