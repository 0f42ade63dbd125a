using SimOs.Views.Pages.Device;

namespace SimOs.Services;

/// <summary>
/// Identifies a child page opened from Device, independently of navigation
/// history, so Device can restore that child when chrome Back returns.
/// </summary>
internal sealed record DeviceReturnIntent(
    Guid PersistentId,
    DevicePageSection? Section,
    long ArmedTimestamp,
    bool AppNavigatedAway = false);
