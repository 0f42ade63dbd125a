namespace SimOs.Core.WheelCheck;

/// <summary>Every step the check owns.</summary>
public enum WheelCheckStepKind
{
    /// <summary>
    /// Firmware comes first; the later steps follow the order of the check.
    /// </summary>
    Firmware,
    WarningLeds,
    LedGroups,
    Red,
    Green,
    Blue,
    White,
    Colors,
    Screen,
    Touch,
    Input
}
