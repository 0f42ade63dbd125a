/*
 * Immutable records that hold one captured set of wheel settings, with the profile kept in a
 * second record used as one of its members.
 */
using SimOs.Models.Enums;

namespace SimOs.Models.Data;

/// <summary>
/// As a positional record, equality compares member by member, so UltraLinkSlots is compared as a
/// list reference, not item by item.
/// </summary>
public sealed record WheelSettingsSnapshot(
    byte SchemaVersion,
    byte ProfileId,
    WheelSettingsSnapshotProfile Profile,
    Version? FirmwareVersion,
    ReleaseType? ReleaseType,
    ClutchMode ClutchMode,
    double BitePoint,
    bool ClutchModeIsRuntimeOverride,
    bool BitePointIsRuntimeOverride,
    byte EncoderMode,
    byte EncoderPulseWidthMilliseconds,
    byte LedBrightness,
    byte PowerLimitHundredMilliamps,
    byte LimiterFactorPercent,
    string SerialNumber,
    bool UltraLinkMasterEnabled,
    UltraLinkAllocationPolicy UltraLinkAllocationPolicy,
    byte UltraLinkSlotCount,
    IReadOnlyList<WheelSettingsSnapshotSlot> UltraLinkSlots,
    byte Clutch0DeadzoneMin,
    byte Clutch0DeadzoneMax,
    byte Clutch1DeadzoneMin,
    byte Clutch1DeadzoneMax);

/// <summary>
/// Pairs the profile kind with a wheel type that may be null.
/// </summary>
public sealed record WheelSettingsSnapshotProfile(
    WheelSettingsSnapshotProfileKind Kind,
    WheelType? WheelType);
