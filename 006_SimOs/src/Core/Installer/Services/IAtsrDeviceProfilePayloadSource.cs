/*
 * Declares a lookup of the latest profile payload for a device Guid, returning null when none is
 * available.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core.Led.SimHub;
using SimOs.Core.Led.Profiles;
using SimOs.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Installer.Services;

public interface IAtsrDeviceProfilePayloadSource
{
    AtsrDeviceProfilePayload? TryGetLatestPayload(Guid deviceGuid);
}
