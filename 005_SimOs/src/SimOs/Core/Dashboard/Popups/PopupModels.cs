/*
 * Declares the two enums that describe a popup: how urgent it is and which kind of event it
 * reports.
 */
namespace SimOs.Core.Dashboard.Popups;

/// <summary>
/// Popup urgency, from Low to Critical.
/// </summary>
public enum PopupPriority
{
    /// <summary>
    /// Low is the first member, so it has value 0 and is the default for an unset PopupPriority.
    /// </summary>
    Low,
    Normal,
    High,
    Critical,
}

public enum PopupType
{
    Flag,
    Penalty,
    PitLimiter,
    RepairTime,
    LowFuel,
    FastestLap,
    PersonalBest,
    PositionGained,
    PositionLost,
    PitEntry,
    PitExit,
    DrsAvailable,
    DrsActive,
    SessionStatus,
    Tow,
    RequiredRepair,
    OptionalRepair,
    UltraLinkMode,
    Custom,
}
