/*
 * Declares the contracts for legacy wheel settings. A writer stores one named setting from a
 * LegacyWheelSettings value and reports success as a bool. Enums name the EEPROM source modes,
 * image status, the settings themselves, read outcomes, failures, routes and the step a read is
 * in.
 */
using SimOs.Core.Devices.Protocol;

namespace SimOs.Core.Devices.LegacySettings;

public interface ILegacySettingsWriter
{
    /// <summary>
    /// The Task's bool result reports whether writing the named setting succeeded.
    /// </summary>
    Task<bool> WriteAsync(LegacySetting setting, LegacyWheelSettings settings);
}

public enum LegacyEepromSourceMode
{
    Recovery,
    AppModeReadAllowed,
    AppModeRecoveryOnly,
}

public enum LegacyImageStatus
{
    Imported,
    Blank,
    Corrupt,
    UnsupportedProfile,
}

public enum LegacySetting
{
    BitePoint,
    MasterClutch,
    ClutchMode,
    RightClutchDeadzones,
    LeftClutchDeadzones,
    EncoderPressTiming,
    EncoderPulseWidth,
    LedBrightness,
    StartAnimation,
}

public enum LegacySettingsOutcome
{
    Found,
    Blank,
    Unreadable,
    UnsupportedWheel,
    DifferentWheel,
    ReadIncomplete,
}

public enum LegacySettingsReadFailure
{
    None,
    DidNotEnterRecovery,
    DidNotReturnToAppMode,
    Cancelled,
    NoRoute,
}

public enum LegacySettingsReadRoute
{
    AppMode,
    RestartIntoRecovery,
    AlreadyInRecovery,
    NeedsFirmwareUpdate,
    Unavailable,
}

public enum LegacySettingsReadStep
{
    RestartingIntoRecovery,
    Reading,
    ReturningToAppMode,
}
