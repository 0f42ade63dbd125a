/*
 * Services done during a stop, one bit each so several can combine.
 */
namespace SimOs.Core.GameTelemetry.Fuel;

[Flags]
public enum PitServiceFlags
{
    None            = 0,
    FuelAdded       = 1 << 0,
    TireFrontLeft   = 1 << 1,
    TireFrontRight  = 1 << 2,
    TireRearLeft    = 1 << 3,
    TireRearRight   = 1 << 4,
    /// <summary>
    /// These are masks built from existing bits, not new bits: AllTires is 2 + 4 + 8 + 16 = 30,
    /// FrontTires is 6 and RearTires is 24.
    /// </summary>
    AllTires        = TireFrontLeft | TireFrontRight | TireRearLeft | TireRearRight,
    FrontTires      = TireFrontLeft | TireFrontRight,
    RearTires       = TireRearLeft | TireRearRight,
    RequiredRepairs = 1 << 5,
    OptionalRepairs = 1 << 6,
    PenaltyStop     = 1 << 7,
    TowedIn         = 1 << 8
}
