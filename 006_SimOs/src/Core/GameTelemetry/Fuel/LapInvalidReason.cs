/*
 * Reasons a lap is excluded, one bit each so a lap can carry several at once; None (0) means no
 * reason.
 */
namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Reasons combine with |, so PitLap | YellowFlag is 1 + 2 = 3; test for one reason with HasFlag or
/// a mask.
/// </summary>
[Flags]
public enum LapInvalidReason
{
    None                = 0,
    PitLap              = 1 << 0,
    YellowFlag          = 1 << 1,
    RedFlag             = 1 << 2,
    Tow                 = 1 << 3,
    Repair              = 1 << 4,
    Incident            = 1 << 5,
    Spin                = 1 << 6,
    Formation           = 1 << 7,
    SimDirty            = 1 << 8,   // sim itself flagged the sample
    OffTrack            = 1 << 9,
    BlueFlag            = 1 << 10,
    Stop                = 1 << 11,
    Impact              = 1 << 12,
    FullCourseYellow    = 1 << 13,
    PartialLap          = 1 << 14
}
