/*
 * Selects binary or decimal units for byte sizes; Binary is zero and so the default.
 */
namespace SimOs.Models.Enums;

public enum ByteSizeSystem
{
    Binary,
    Decimal
}
