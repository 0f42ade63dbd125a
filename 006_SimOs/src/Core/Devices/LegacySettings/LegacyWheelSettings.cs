/*
 * Immutable records hold wheel settings read from legacy data, plus result records that pair an
 * import status or decoding outcome with optional settings.
 */
using System.Diagnostics.CodeAnalysis;

using SimOs.Models.Enums;

namespace SimOs.Core.Devices.LegacySettings;

public sealed record LegacyWheelSettings
(
    byte SourceVersion,
    byte BitePointInitial,
    byte BitePointDynamic,
    byte MasterClutch,
    byte ClutchMode,
    byte Clutch0Min,
    byte Clutch0Max,
    byte Clutch1Min,
    byte Clutch1Max,
    byte Clutch0DeadzoneMin,
    byte Clutch0DeadzoneMax,
    byte Clutch1DeadzoneMin,
    byte Clutch1DeadzoneMax,
    byte EncoderMode,
    byte EncoderPulseMs,
    byte LedBrightness,
    byte EncoderLockBits,
    bool StartAnimationEnabled,
    byte[] StartAnimationRgb,
    string BodySerial,
    bool UltraLinkGlobalEnabled
)
{
    /// <summary>
    /// Adds tenths to the whole value: initial 12 and dynamic 5 give 12.5; dynamic 25 would add
    /// 2.5.
    /// </summary>
    public double BitePoint => BitePointInitial + (BitePointDynamic / 10d);
}

public sealed record LegacyImageImport(LegacyImageStatus Status, LegacyWheelSettings? Settings = null);

/// <summary>
/// WheelType and Settings default to null, so a result can carry only an outcome.
/// </summary>
public sealed record LegacySettingsDecoding(LegacySettingsOutcome Outcome, WheelType? WheelType = default, LegacyWheelSettings? Settings = null);
