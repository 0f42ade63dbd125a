/*
 * Exposes a wheel's identity, connection state and EEPROM access for legacy settings; Transport,
 * Writer, PersistentId and AppModeWheelType are nullable, and the restart and wait methods report
 * success as a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.State;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.LegacySettings;

public interface ILegacySettingsWheel
{
    Guid? PersistentId { get; }
    string Serial { get; }
    DeviceConnectionState ConnectionState { get; }
    bool AllowsAppModeEepromRead { get; }
    bool SupportsRestartIntoRecovery { get; }
    WheelType? AppModeWheelType { get; }
    IEepromReadTransport? Transport { get; }
    ILegacySettingsWriter? Writer { get; }
    Task<bool> RestartIntoRecoveryAsync(CancellationToken cancellationToken);
    Task<bool> RestartToAppModeAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Takes a nullable target state together with both a timeout and a cancellation token.
    /// </summary>
    Task<bool> WaitUntilReadyAsync(DeviceConnectionState? state, TimeSpan timeout,
        CancellationToken cancellationToken);
}
