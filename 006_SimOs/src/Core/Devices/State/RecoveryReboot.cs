/*
 * Defines the contracts for restarting a device into recovery. A registry keyed by persistent id
 * and serial tracks deliberate trips: Begin returns a trip and End takes it back. A service
 * starts, finds and forgets runs per device, and a target sends the reboot and reports its
 * connection state.
 */
using SimOs.ViewModels;

namespace SimOs.Core.Devices.State;

public interface IDeliberateRecoveryTrips
{
    event EventHandler? Changed;

    DeliberateRecoveryTrip Begin(Guid? persistentId, string serial);

    void End(DeliberateRecoveryTrip trip);

    bool IsDeliberate(Guid? persistentId, string serial);

    DeliberateRecoveryTrip? FindLeftOver(Guid? persistentId, string serial);
}

public interface IRecoveryRebootService
{
    RecoveryRebootRun? FindRun(DeviceViewModel device);

    RecoveryRebootRun Start(DeviceViewModel device);

    void Forget(RecoveryRebootRun run);
}

public interface IRecoveryRebootTarget
{
    event EventHandler? ConnectionStateChanged;

    DeviceConnectionState ConnectionState { get; }

    Task<bool> SendRebootAsync(CancellationToken cancellationToken);
}

public enum RecoveryRebootOutcome
{
    EnteredRecovery,
    RebootRejected,
    TimedOut,
    CameBackNormally,
    UnexpectedMode,
    Cancelled,
}
