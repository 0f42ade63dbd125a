/*
 * Per-wheel simulation channels, set only through init; Empty has every channel at zero.
 */
namespace SimOs.Models.Ffb;

/// <summary>
/// Telemetry-visible runtime channels produced by the active wheel simulator.
/// </summary>
public record WheelData
{
    public float SlipAngle { get; init; }
    public float SlipRatio { get; init; }
    public float TireLoad { get; init; }
    public float LateralForce { get; init; }
    public float LongitudinalForce { get; init; }
    public float SuspensionTravel { get; init; }
    public float SuspensionVelocity { get; init; }
    public float TireTemp { get; init; }
    public float BrakeTemp { get; init; }
    public float BrakePressure { get; init; }

    /// <summary>
    /// Each read allocates a new record, but value equality makes all Empty results compare equal.
    /// </summary>
    public static WheelData Empty => new();
}
