/*
 * Selects whether a byte size is treated as a storage size or a network size.
 */
namespace SimOs.Models.Enums;

public enum ByteSizeMode
{
    Storage,
    Network
}
