/*
 * Pairs a WheelSettingsSnapshot with its source, EepromSchema number, settings body bytes and
 * DesktopConfig.
 */
using SimOs.Shared.Devices;

namespace SimOs.Models.Data;

public sealed record WheelSettingsSnapshotV3(
    WheelSettingsSnapshot Snapshot,
    WheelSettingsSnapshotSource Source,
    ushort EepromSchema,
    byte[] SettingsBody,
    DesktopConfig DesktopConfig);
