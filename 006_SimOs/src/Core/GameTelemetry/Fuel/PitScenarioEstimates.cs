namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Aggregate of all four pit stop service combos used by the
/// preview panel to display fuel-only, fuel + front tires,
/// fuel + all tires, and fuel + tires + repair scenarios.
/// </summary>
public readonly struct PitScenarioEstimates
{
    /// <summary>Initializes a new instance of the <see cref="PitScenarioEstimates"/> struct.</summary>
    public PitScenarioEstimates(
        PitTimeEstimate fuelOnly,
        PitTimeEstimate fuelFrontTires,
        PitTimeEstimate fuelAllTires,
        PitTimeEstimate fuelTiresRepair)
    {
        // The repair scenario's flags depend on the overload: required repairs only, or required
        // plus optional with telemetry.
        FuelOnly = fuelOnly;
        FuelFrontTires = fuelFrontTires;
        FuelAllTires = fuelAllTires;
        FuelTiresRepair = fuelTiresRepair;
    }

    /// <summary>Pit estimate for refueling only.</summary>
    public PitTimeEstimate FuelOnly { get; }

    /// <summary>Pit estimate for refueling + front tire change.</summary>
    public PitTimeEstimate FuelFrontTires { get; }

    /// <summary>Pit estimate for refueling + all four tires.</summary>
    public PitTimeEstimate FuelAllTires { get; }

    /// <summary>Pit estimate for refueling + all four tires + repair.</summary>
    public PitTimeEstimate FuelTiresRepair { get; }
}
