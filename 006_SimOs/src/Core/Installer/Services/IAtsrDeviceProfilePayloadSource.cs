using SimOs.Core.Devices.Core;
using SimOs.Core.Led.SimHub;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Common;
using SimOs.Devices.Constants;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Service;
using SimOs.Shared.Logging;

namespace SimOs.Core.Installer.Services;

public interface IAtsrDeviceProfilePayloadSource
{
    /// <summary>
    /// Returns null when the device has no payload, so callers must check before using it.
    /// </summary>
    AtsrDeviceProfilePayload? TryGetLatestPayload(Guid deviceGuid);
}
