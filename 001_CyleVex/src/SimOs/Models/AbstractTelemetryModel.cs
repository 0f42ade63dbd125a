/*
 * Two enums give a competitor's race flag and pit status, with a no-flag value listed first for
 * flags.
 */
namespace SimOs.Models;

public enum CompetitorFlagState
{
    None,
    Green,
    Yellow,
    Blue,
    White,
    Black,
    BlackOrange,
    Checkered,
};

public enum CompetitorPitState
{
    /// <summary>
    /// Unknown is the default value.
    /// </summary>
    Unknown,
    OnTrack,
    ApproachingPits,
    InPitLane,
    InPitBox,
    ExitingPits,
    InGarage,
    ExitingGarage,
    Retired,
    /// <summary>
    /// EnteringPits shares the ApproachingPits value, so the two names compare equal and cannot be
    /// told apart at run time.
    /// </summary>
    EnteringPits = ApproachingPits,
};
