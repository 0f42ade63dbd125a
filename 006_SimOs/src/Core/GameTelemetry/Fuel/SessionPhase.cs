namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Denotes a single session state
/// </summary>
public enum SessionPhase
{
    /// <summary>
    /// Unknown is the default value of the enum.
    /// </summary>
    Unknown,
    Garage,
    Warmup,
    Practice,
    Qualifying,
    Formation,
    Racing,
    Cooldown,
    Ended
}
