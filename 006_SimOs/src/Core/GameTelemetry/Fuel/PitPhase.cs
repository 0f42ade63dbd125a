/*
 * Six pit phases; OnTrack, valued 0, is the default value.
 */
namespace SimOs.Core.GameTelemetry.Fuel;

public enum PitPhase
{
    OnTrack,
    InPitLane,
    InPitBox,
    ExitingPitLane,
    BeingTowed,
    PenaltyStop
}
