namespace SimOs.Models;

public enum TelemetryDrivingState
{
    /// <summary>
    /// Unknown comes before any reading of the driving state.
    /// </summary>
    Unknown,
    Driving,
    NotDriving,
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
