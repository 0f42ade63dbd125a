/*
 * Declares building an LED profile from a map key and a map, with an optional wheel type.
 */
using SimOs.Models.Enums;

namespace SimOs.Core.Led.Profiles.Defaults;

public interface IDefaultProfileBuilder
{
    LedProfile Build(string ledMapKey, LedMap map, WheelType? wheelType = null);
}
