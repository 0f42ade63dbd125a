using System;
using SimOs.ViewModels.Led;

namespace SimOs.ViewModels;

/// <summary>
/// An offer to restore a lighting profile that was found on a device.
/// </summary>
public sealed record DeviceLedRecoveryOffer(
    DeviceLedRecoveryEntry Entry,
    bool IsLegacy,
    bool CanRestore,
    string Message,
    Guid SeenDeviceId,
    string SeenMapKey,
    Guid? SeenProfileId);
