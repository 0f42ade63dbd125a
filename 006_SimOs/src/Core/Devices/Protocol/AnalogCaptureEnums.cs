/*
 * Defines byte-sized analog capture codes: a capture state and a trigger with explicit values 0 to
 * 3, and three flag sets for the capture sources and for hall and clutch channel status. Each flag
 * set gives every member its own bit, so several can be combined in one byte.
 */
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Core.Devices.Protocol;

[SuppressMessage("Design", "CA1028:Enum storage should be Int32", Justification = "CC firmware contract uses byte")]
public enum AnalogCaptureState : byte
{
    Idle = 0,
    WaitingForTrigger = 1,
    Recording = 2,
    Complete = 3,
}

[SuppressMessage("Design", "CA1028:Enum storage should be Int32", Justification = "CC firmware contract uses byte")]
public enum AnalogCaptureTrigger : byte
{
    None = 0,
    Press = 1,
    Release = 2,
    Either = 3,
}

/// <summary>
/// One bit per source, so sources combine with OR: AnalogButton0 | Clutch1 is 0x21, and masking
/// with 0x10 tests Clutch0 alone.
/// </summary>
[Flags]
public enum AnalogCaptureSources : byte
{
    None = 0,
    AnalogButton0 = 0x01,
    AnalogButton1 = 0x02,
    AnalogButton2 = 0x04,
    AnalogButton3 = 0x08,
    Clutch0 = 0x10,
    Clutch1 = 0x20,
}

/// <summary>
/// All eight bits of the byte are used, from Pressed at 0x01 to PressBelowNeutral at 0x80, so no
/// spare bit remains for a new flag.
/// </summary>
[Flags]
public enum AnalogCaptureHallFlags : byte
{
    None = 0x00,
    Pressed = 0x01,
    Armed = 0x02,
    NearRest = 0x04,
    Settled = 0x08,
    SideKnown = 0x10,
    SeenRest = 0x20,
    LearningHeld = 0x40,
    PressBelowNeutral = 0x80,
}

[Flags]
public enum AnalogCaptureClutchFlags : byte
{
    None = 0x00,
    Calibrated = 0x01,
    DirectionKnown = 0x02,
    LearningHeld = 0x04,
    AwaitingConfirmation = 0x08,
    FirstPull = 0x10,
}

[Flags]
public enum AnalogCaptureHallFlags2 : byte
{
    None = 0x00,
    ThresholdsValid = 0x01,
    CrossesNeutral = 0x02,
    Glitch = 0x04,
    Initialized = 0x08,
}
