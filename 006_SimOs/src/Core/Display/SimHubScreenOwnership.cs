/*
 * Declares how a screen is handed between this app and SimHub. An API lists SimHub device
 * instances and enables or disables one by instance id. A service takes or returns a wheel type's
 * screen and restores a prior session's screens. A store saves, loads and clears lists of instance
 * ids per wheel type.
 */
using SimOs.Models.Enums;

namespace SimOs.Core.Display;

public interface ISimHubDeviceApi
{
    Task<IReadOnlyList<SimHubDeviceInstance>> ListDevicesAsync(CancellationToken cancellationToken = default);

    Task<bool> SetDeviceEnabledAsync(string instanceId, bool enabled, CancellationToken cancellationToken = default);
}

public interface ISimHubScreenOwnershipService
{
    Task<SimHubScreenHandoffOutcome> TakeScreenFromSimHubAsync(WheelType wheelType, CancellationToken cancellationToken = default);

    Task<SimHubScreenHandoffOutcome> ReturnScreenToSimHubAsync(WheelType wheelType, CancellationToken cancellationToken = default);

    Task RestorePriorSessionScreensAsync(CancellationToken cancellationToken = default);
}

public interface ISimHubScreenOwnershipStore
{
    IReadOnlyDictionary<WheelType, string[]> LoadAll();

    void Save(WheelType wheelType, IReadOnlyList<string> instanceIds);

    void Clear(WheelType wheelType);
}

public enum SimHubScreenHandoffOutcome
{
    NotAttempted,
    SimHubUnavailable,
    NoSimHubInstance,
    AlreadyReleased,
    Released,
    Restored,
    NothingToRestore,
}
