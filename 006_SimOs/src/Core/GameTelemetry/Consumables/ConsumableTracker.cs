using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Consumables;

/// <summary>
/// Derives the Electronics display's consumable tiles (energy, tire, virtual
/// energy) from the telemetry stream, once per frame.
///
/// Reuses <see cref="LapQualityTracker"/>'s verdict for each completed lap:
/// its weight scales how much the lap counts towards each per-lap usage
/// estimate, and a confounded lap (or one where the level rose) is reported
/// to the availability resolvers as anomalous.
/// </summary>
internal sealed class ConsumableTracker
{
    /// <summary>
    /// Noise floor for the "level rose this lap" anomaly check (see
    /// <see cref="ConsumableAvailabilityResolver"/>). A rise smaller than a
    /// consumable's epsilon is treated as measurement noise, not an anomaly.
    /// </summary>
    private const float EnergyNoiseEpsilon = 0.005f;

    /// <summary>
    /// Each epsilon sits on the 0-1 level scale. For example, 0.003 equals 0.3% of virtual energy.
    /// </summary>
    private const float VirtualEnergyNoiseEpsilon = 0.003f;
    private const float TireNoiseEpsilon = 0.002f;

    private readonly EnergyConsumable _energy = new();
    private readonly VirtualEnergyConsumable _virtualEnergy = new();
    private readonly TireConsumable _tire = new();

    private readonly ConsumableAvailabilityResolver _energyAvailability = new(EnergyNoiseEpsilon);
    private readonly ConsumableAvailabilityResolver _virtualEnergyAvailability = new(VirtualEnergyNoiseEpsilon);
    private readonly ConsumableAvailabilityResolver _tireAvailability = new(TireNoiseEpsilon);

    private readonly LapQualityTracker _lapQuality = new();

    private string? _sessionType;
    private SessionPhase _phase = SessionPhase.Unknown;
    /// <summary>
    /// This starts at 0 so the first frame never counts as a lap completion. Lap 1 is also excluded
    /// below.
    /// </summary>
    private int _lastLap;

    // Last completed lap's level for each consumable - lets the "level rose
    // this lap" anomaly check distinguish a genuine >noise per-lap rise from
    // ordinary measurement wobble. -1 means "nothing completed yet" and
    // disables the check for that lap.
    private float _energyLastLapLevel = -1f;
    private float _virtualEnergyLastLapLevel = -1f;
    private float _tireLastLapLevel = -1f;

    public void Process(TelemetryData data)
    {
        _energy.UpdateFrame(data.ErsBatteryPercent, data.EnergyDeployState);
        _virtualEnergy.UpdateFrame(data.VirtualEnergyLevel);
        _tire.UpdateFrame(data.TireWearFrontLeft, data.TireWearFrontRight, data.TireWearRearLeft, data.TireWearRearRight, data.TireMult);

        // The reference check skips reparsing while the same string instance repeats. An empty
        // session type keeps the previous phase.
        if (!ReferenceEquals(data.SessionType, _sessionType) && !string.IsNullOrEmpty(data.SessionType))
        {
            _sessionType = data.SessionType;
            _phase = FuelStrategyCalculator.ParseSessionPhase(data.SessionType);
        }

        // Lap quality is updated every frame, before the lap-change test, so the verdict for the
        // just-finished lap is current.
        var quality = _lapQuality.Update(data, _phase);

        // A lap counts only when CurrentLap increases past 1. A lap counter that falls, such as
        // after a reset, records nothing, but it lowers _lastLap so the next increase counts.
        if (data.CurrentLap > _lastLap && data.CurrentLap > 1)
        {
            var weight = ConsumableLapWeight.Of(quality);
            _energy.OnLapComplete(weight);
            _virtualEnergy.OnLapComplete(weight);
            _tire.OnLapComplete(weight);

            // A lap is anomalous when its weight is below 0.5 or its level rose by more than the
            // epsilon. Pit laps, with weight 0, always count.
            var discarded = weight < ConsumableLapWeight.ConfoundedBelow;
            _energyAvailability.OnLap(_energy.Level,
                discarded || Rose(_energy.Level, _energyLastLapLevel, EnergyNoiseEpsilon));
            _virtualEnergyAvailability.OnLap(_virtualEnergy.Level,
                discarded || Rose(_virtualEnergy.Level, _virtualEnergyLastLapLevel, VirtualEnergyNoiseEpsilon));
            _tireAvailability.OnLap(_tire.Level,
                discarded || Rose(_tire.Level, _tireLastLapLevel, TireNoiseEpsilon));

            // These are saved after the resolvers run, so each rise check compares against the
            // previous lap, not this one.
            _energyLastLapLevel = _energy.Level;
            _virtualEnergyLastLapLevel = _virtualEnergy.Level;
            _tireLastLapLevel = _tire.Level;
        }

        _lastLap = data.CurrentLap;

        data.EnergyLapsRemaining = _energy.RemainingLaps;
        data.EnergyPerLapPercent = _energy.PerLapUsage * 100f;
        data.TireLapsRemaining = _tire.RemainingLaps;
        data.TireLifeRemaining = _tire.Level;
        // Without a positive virtual energy reading the previous values are left on data. This
        // applies to the laps-remaining and per-lap output values.
        if (data.VirtualEnergyLevel > 0)
        {
            data.VirtualEnergyLapsRemaining = _virtualEnergy.RemainingLaps;
            data.VirtualEnergyPerLapPercent = _virtualEnergy.PerLapUsage * 100f;
        }

        // Energy is present if either deploy state or level is nonzero. Tire is always present.
        data.EnergyConsumable = ResolveState(ConsumableKind.Energy, _energy, _energy.DeployState > 0 || _energy.Level > 0f, _energyAvailability);
        data.TireConsumable = ResolveState(ConsumableKind.Tire, _tire, present: true, _tireAvailability);
        data.VirtualEnergyConsumable = ResolveState(ConsumableKind.VirtualEnergy, _virtualEnergy, data.VirtualEnergyLevel > 0f, _virtualEnergyAvailability);
    }

    /// <summary>
    /// This restores every field to its constructed state, including the -1 sentinels, so the first
    /// lap after a reset is never judged a rise.
    /// </summary>
    public void Reset()
    {
        _energy.Reset();
        _virtualEnergy.Reset();
        _tire.Reset();
        _energyAvailability.Reset();
        _virtualEnergyAvailability.Reset();
        _tireAvailability.Reset();
        _lapQuality.Reset();
        _sessionType = null;
        _phase = SessionPhase.Unknown;
        _lastLap = 0;
        _energyLastLapLevel = -1f;
        _virtualEnergyLastLapLevel = -1f;
        _tireLastLapLevel = -1f;
    }

    /// <summary>
    /// True when the level rose by more than the consumable's noise epsilon
    /// since the last completed lap. Requires <paramref name="previous"/> to
    /// be non-negative (a prior lap exists) - the very first lap can't, by
    /// definition, be a "rise".
    /// </summary>
    private static bool Rose(float current, float previous, float epsilon) =>
        previous >= 0f && current - previous > epsilon;

    private static ConsumableState? ResolveState(ConsumableKind kind, IConsumable consumable, bool present, ConsumableAvailabilityResolver resolver)
    {
        if (!present)
        {
            return null;
        }

        // A consumable the game doesn't report hides the tile the same way as not present. Every
        // other state shows it, with Constrained set only for that value.
        var resolved = resolver.Resolve();
        if (!resolved.ReportsUsage)
        {
            return null;
        }

        // The levels are fractions, so the capacity is fixed at 1. The spread, reserve and
        // target fields aren't derived here and stay 0.
        return new ConsumableState(
            Kind: kind,
            Level: consumable.Level,
            Capacity: 1f,
            PerLapUsage: consumable.PerLapUsage,
            PerLapStdDev: 0f,
            LapsRemaining: consumable.RemainingLaps,
            Reserve: 0f,
            NeededToTarget: 0f,
            LowWarning: false,
            Constrained: resolved.Constraint == ConsumableConstraint.Constrained);
    }
}
