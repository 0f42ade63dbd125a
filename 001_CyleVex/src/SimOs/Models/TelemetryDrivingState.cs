namespace SimOs.Models;

public enum TelemetryDrivingState
{
    /// <summary>
    /// Unknown comes before any reading of the driving state.
    /// </summary>
    Unknown,
    Driving,
    NotDriving,
    /// <summary>
    /// The game is paused; force-feedback frames are dropped.
    /// </summary>
    Paused,
    /// <summary>
    /// Marks a frame that takes the dashboard offline; the dispatcher presents it as an empty frame.
    /// </summary>
    DashboardOffline,
}

public enum FuelToAddAvailability
{
    /// <summary>
    /// InsufficientData is the default value of the enum.
    /// </summary>
    InsufficientData,
    SufficientlyFueled,
    FuelNotConsumed,
    Available,
}

public enum ConsumableKind
{
    Fuel,
    Energy,
    Tire,
    VirtualEnergy,
}
