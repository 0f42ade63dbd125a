using SimOs.Services;

namespace SimOs.Core.Devices.State;

/// <summary>
/// One deliberate trip into recovery mode that simOS sent a wheel on. Kept so
/// an unfinished trip can be brought back when the wheel shows up in recovery again.
/// </summary>
public sealed record DeliberateRecoveryTrip(Guid? PersistentId, string Serial, DateTimeOffset StartedUtc)
{
    /// <summary>
    /// The persistent id decides only when the trip recorded one; otherwise, or when the ids
    /// differ, the serial comparison decides.
    /// </summary>
    public bool Matches(Guid? persistentId, string serial) =>
        (PersistentId.HasValue && PersistentId == persistentId) || DeviceSerialNumber.Match(Serial, serial);
}
