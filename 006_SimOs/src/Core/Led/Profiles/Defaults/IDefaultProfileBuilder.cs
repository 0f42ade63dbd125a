/*
 * Contract for building a wheel's default LED profile from its map.
 */
using SimOs.Models.Enums;

namespace SimOs.Core.Led.Profiles.Defaults;

public interface IDefaultProfileBuilder
{
    LedProfile Build(string ledMapKey, LedMap map, WheelType? wheelType = null);
}
