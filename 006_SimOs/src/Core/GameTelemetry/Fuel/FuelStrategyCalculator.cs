using SimOs.Core.GameTelemetry.Consumables;
using SimOs.Core.GameTelemetry.Fuel.Knowledge;
using SimOs.Core.Led.Profiles;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Fuel;

public sealed class FuelStrategyCalculator
{
    private const float ExtraLapThreshold = 0.7f;
    private const float SafetyMarginLaps = 0.5f;
    private const float TopUpSurplusLaps = 1.0f;
    private const float LowFuelWarningLaps = 2.0f;

    /// <summary>Virtual energy (0..1) frame-to-frame rises below this are sample noise, not a charge.</summary>
    private const float VirtualEnergyNoiseEpsilon = 0.003f;

    private const float MinPlausibleLapTime = 30f;
    private const float MaxPlausibleLapTime = 600f;
    private const float LapTimeSettleSeconds = 5f;
    private const float LapTimeSettleDistance = 0.1f;
    private const float LapTimeChangeEpsilon = 0.0005f;
    private const float SimLapTimeTolerance = 1f;
    private const double CrossingEpsilon = 1e-6;

    private readonly FuelKnowledgeStore _knowledgeStore;

    private FuelKnowledgeKey _priorKey;
    private FuelKnowledgeRecord? _prior;
    private string? _currentSimBuild;

    private float _lastFuelLevel;
    private int _lastProcessedLap;

    private SessionPhase _currentSessionPhase = SessionPhase.Unknown;

    /// <summary>
    /// The lap a lap-line crossing has ended, waiting for its true time: the native last-lap readout
    /// settles a few frames after the crossing.
    /// Resolved on a later frame, or forced after a deadline.
    /// </summary>
    private PendingLap? _pendingLap;

    /// <summary>LastLapTime one frame ago — a crossing's settled time is its first divergence from this.</summary>
    private float _prevLastLapTime;

    /// <summary>CurrentLapTime one frame ago — the crossing's measured time is its last nonzero value.</summary>
    private float _prevCurrentLapTime;

    /// <summary>
    /// SessionTime at the current lap's start, and whether it was a true lap-line crossing.
    /// </summary>
    private TimeSpan _lapStartSessionTime;
    private bool _lapStartedAtCrossing;

    // ---- Lap-conditions accumulators ----
    private float _lapStartTrackTemp;
    private int _lapEngineMapSum;
    private float _tireWearAccumulator;
    private int _tireWearSampleCount;
    private int _engineMapSampleCount;

    // ---- Virtual-energy simulator ----
    private readonly VirtualEnergyConsumable _virtualEnergy = new();
    private readonly ConsumableAvailabilityResolver _virtualEnergyAvailability = new(VirtualEnergyNoiseEpsilon);

    private float _virtualEnergyLastLapLevel = -1f;

    private readonly LapCoverage _lapCoverage = new();

    private readonly LapQualityTracker _lapQualityTracker = new();

    public SessionDataCollector SessionData { get; } = new();
    public CompetitorTracker CompetitorTracker { get; } = new();
    public PitStopTracker PitTracker { get; } = new();

    public FuelStrategyCalculator(FuelKnowledgeStore? knowledgeStore = null)
    {
        _knowledgeStore = knowledgeStore ?? new FuelKnowledgeStore(FuelKnowledgePaths.DefaultDirectory);
    }

    /// <summary>
    /// Estimates pit scenario durations from completed stops.
    /// </summary>
    public PitScenarioEstimates EstimatePitScenarios(TelemetryData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return PitDurationEstimator.EstimateAllScenarios(PitTracker.CompletedStops, data);
    }

    /// <summary>
    /// Identifies the player's own car in the competitor tracker.
    /// Forwards to <see cref="CompetitorTracker.SetPlayerCarId"/>.
    /// </summary>
    public void SetPlayerCarId(int carId) => CompetitorTracker.SetPlayerCarId(carId);

    /// <summary>
    /// Records the current session phase so the next session reset can key its learning record.
    /// </summary>
    public void UpdateSessionPhase(string sessionType)
    {
        if (string.IsNullOrEmpty(sessionType))
            return;

        var phase = ParseSessionPhase(sessionType);
        _currentSessionPhase = phase;
        SessionData.SetSessionPhase(phase);
    }

    public void ProcessTelemetry(TelemetryData data)
    {
        if (data.IsNull)
            return;

        // Session-wide flags the race-start detector needs — yellow says this isn't a real start.
        CompetitorTracker.SetSessionCaution(data.FlagYellow);

        // Quality of the lap(s) that just ended, or null if none did.
        var endedLaps = _lapQualityTracker.Update(data, _currentSessionPhase);

        PitTracker.Update(data);
        UpdateVirtualEnergy(data, endedLaps);
        AccumulateEnvironmentalData(data);

        // Tracks whether the whole lap distance was driven before the lap is handed over.
        _lapCoverage.Advance(data.LapDistancePercent);

        // A crossing needs a previous lap above zero, so the first lap seen after a reset or join
        // is never treated as ended.
        var lapCrossing = data.CurrentLap > _lastProcessedLap && _lastProcessedLap > 0;

        // The lap that ended before this crossing is handed over with whatever time it has.
        if (lapCrossing)
            FlushPendingLap();

        // The lap just ended is parked until its true time is in the sim; only a lap whose
        // whole distance was covered is recorded.
        if (lapCrossing && _lapCoverage.IsComplete)
        {
            _pendingLap = new PendingLap(
                _lastProcessedLap,
                _lastFuelLevel,
                data.FuelLevel,
                endedLaps ?? LapQualityInfo.Clean(),
                BuildLapConditions(data),
                MeasureLapTime(data),
                _prevLastLapTime,
                data.SessionTime);
        }

        // Runs after parking so a lap whose native time is already in the sim can commit on the
        // same frame as its crossing.
        ResolvePendingLapTime(data);

        // Fires on any lap counter change, including backward jumps after a restart; only a true
        // crossing (lapCrossing) starts a timed lap.
        if (data.CurrentLap != _lastProcessedLap)
        {
            SessionData.OnLapStart(data.CurrentLap, data.FuelLevel);
            _lastProcessedLap = data.CurrentLap;
            _lastFuelLevel = data.FuelLevel;
            _lapStartSessionTime = data.SessionTime;

            // A lap counter change that was not a crossing does not start a timed lap.
            _lapStartedAtCrossing = lapCrossing;

            _lapCoverage.BeginLap(data.LapDistancePercent);
            ResetLapAccumulators(data);
        }

        // Captured after resolution so the next frame compares against this frame's readings, and
        // a new pending lap records the pre-crossing value.
        _prevLastLapTime = (float)data.LastLapTime.TotalSeconds;
        _prevCurrentLapTime = (float)data.CurrentLapTime.TotalSeconds;

        UpdateLeaderTracking(data);
        PublishCompetitorSurface(data);

        // Resolve the per-car learned prior before the strategy reads it. Refreshed every frame
        // (not only on a key change) so carrying the sim build into it is independent of when
        // the strategy options first arrive; the reload is keyed, so it still hits disk once.
        RefreshPrior(data);

        data.FuelUsedLastLap = SessionData.LastLapFuelUsed;

        CalculateFuelStrategy(data);
    }

    /// <summary>
    /// Updates competitor tracking with data from a decoded CarLap entry.
    /// Convenience wrapper around <see cref="CompetitorTracker.UpdateCompetitor"/>.
    /// </summary>
    public void UpdateCompetitor(in CompetitorSample sample)
        => CompetitorTracker.UpdateCompetitor(in sample);

    /// <summary>
    /// Updates competitor tracking with data from a decoded CarLap entry.
    /// Convenience wrapper around <see cref="CompetitorTracker.UpdateCompetitor(int, int, int, float, float, float, float, bool, string?, string?, int)"/>.
    /// </summary>
    public void UpdateCompetitor(int carId, int position, int currentLap, float lapDistPct,
        float lastLapTime, float bestLapTime, float gapToLeader, bool inPitLane,
        string? driverName = null, string? carClass = null, int classPosition = 0)
    {
        CompetitorTracker.UpdateCompetitor(
            carId, position, currentLap, lapDistPct, lastLapTime, bestLapTime,
            gapToLeader, inPitLane, driverName, carClass, classPosition);
    }

    public void Reset()
    {
        // Flushed before persisting so the last completed lap counts toward the learning record.
        FlushPendingLap();
        // Must run before SessionData.Reset, which clears the statistics being saved.
        PersistLearning();
        SessionData.Reset();
        CompetitorTracker.Reset();
        PitTracker.Reset();
        _lapQualityTracker.Reset();
        _lastProcessedLap = 0;
        _lastFuelLevel = 0;
        _currentSessionPhase = SessionPhase.Unknown;
        _virtualEnergy.Reset();
        _virtualEnergyAvailability.Reset();
        _virtualEnergyLastLapLevel = -1f;
        _prevLastLapTime = 0;
        _prevCurrentLapTime = 0;
        _lapStartSessionTime = TimeSpan.Zero;
        _lapStartedAtCrossing = false;
        _lapCoverage.Reset();
        ResetLapAccumulators(null);
    }

    /// <summary>
    /// Whether a lap time lies within the plausible range.
    /// </summary>
    private static bool IsPlausibleLapTime(float seconds) =>
        seconds >= MinPlausibleLapTime && seconds <= MaxPlausibleLapTime;

    /// <summary>
    /// The lap's measured time: the span between true lap-line crossings when that is plausible,
    /// else the largest CurrentLapTime seen.
    /// </summary>
    private float MeasureLapTime(TelemetryData data)
    {
        if (_lapStartedAtCrossing)
        {
            // SessionTime between two true crossings; e.g. crossing at 612.4 s after a start at
            // 520.1 s gives 92.3 s.
            var trueLapTime = (float)(data.SessionTime - _lapStartSessionTime).TotalSeconds;

            if (IsPlausibleLapTime(trueLapTime))
                return trueLapTime;
        }

        // Fallback when the lap did not start at a crossing or the span is implausible; the
        // previous frame's value is included because CurrentLapTime may already have wrapped to
        // near zero on the crossing frame.
        return Math.Max(_prevCurrentLapTime, (float)data.CurrentLapTime.TotalSeconds);
    }

    /// <summary>
    /// Resolves the pending lap's time once the sim has had a few frames to report it:
    ///   - the native lastLapTime diverges from the pre-crossing reading, and either the measurement
    ///     is implausible or the two agree within tolerance — the native value is committed;
    ///   - otherwise, after the settle time or once the car is early into the next lap, the
    ///     measurement is committed.
    /// </summary>
    private void ResolvePendingLapTime(TelemetryData data)
    {
        if (_pendingLap is not { } pending)
            return;

        var lastLapTime = (float)data.LastLapTime.TotalSeconds;

        // The native time is taken only once it has moved off the pre-crossing reading, so a stale
        // previous-lap value is never committed. It also must agree with the measurement within
        // one second, unless the measurement is outside 30..600 s, in which case the native value
        // wins outright.
        if (lastLapTime > 0 &&
            Math.Abs(lastLapTime - pending.LastLapTimeBeforeCrossing) > LapTimeChangeEpsilon &&
            (!IsPlausibleLapTime(pending.MeasuredLapTime) ||
             Math.Abs(lastLapTime - pending.MeasuredLapTime) <= SimLapTimeTolerance))
        {
            CommitPendingLap(lastLapTime);
            return;
        }

        var sinceCrossing = (data.SessionTime - pending.CrossingSessionTime).TotalSeconds;
        var distanceIntoLap = data.LapDistancePercent;

        // Being 10%..50% into the next lap counts as settled; the upper bound keeps a car sitting
        // near the line before the crossing from forcing the commit.
        var settledTimeWindowUp = distanceIntoLap >= LapTimeSettleDistance &&
                                  distanceIntoLap < 0.5f;

        if (sinceCrossing >= LapTimeSettleSeconds || settledTimeWindowUp)
            CommitPendingLap(pending.MeasuredLapTime);
    }

    /// <summary>
    /// Forces the pending lap through with its measured time.
    /// </summary>
    private void FlushPendingLap()
    {
        if (_pendingLap is { } pending)
            CommitPendingLap(pending.MeasuredLapTime);
    }

    private void CommitPendingLap(float lapTime)
    {
        if (_pendingLap is not { } pending)
            return;

        // Cleared before recording so the lap can never be committed twice.
        _pendingLap = null;

        SessionData.RecordLap(pending.LapNumber, lapTime, pending.FuelAtStart, pending.FuelAtEnd,
            pending.Quality, pending.Conditions);
    }

    private void AccumulateEnvironmentalData(TelemetryData data)
    {
        var currentWear = (data.TireWearFrontLeft + data.TireWearFrontRight +
                          data.TireWearRearLeft + data.TireWearRearRight) / 4f;
        // A four-wheel average of zero is treated as no wear reading and kept out of the average.
        if (currentWear > 0f)
        {
            _tireWearAccumulator += currentWear;
            _tireWearSampleCount++;
        }

        _lapEngineMapSum += data.EngineMap;
        _engineMapSampleCount++;
    }

    private LapConditionsSnapshot BuildLapConditions(TelemetryData data)
    {
        // Only the lap's start and end track temperatures are averaged; e.g. 30 and 34 give 32.
        var avgTrackTemp = (_lapStartTrackTemp + data.TrackTemp) / 2f;
        var avgWear = _tireWearSampleCount > 0
            ? _tireWearAccumulator / _tireWearSampleCount
            : (data.TireWearFrontLeft + data.TireWearFrontRight +
               data.TireWearRearLeft + data.TireWearRearRight) / 4f;
        var avgMap = _engineMapSampleCount > 0
            ? _lapEngineMapSum / _engineMapSampleCount
            : data.EngineMap;
        return new LapConditionsSnapshot(
            avgTrackTemp, data.AirTemp, data.Humidity, data.WindSpeed, data.RainIntensity,
            avgMap, avgWear, _lastFuelLevel, data.TimeOfDay);
    }

    private void ResetLapAccumulators(TelemetryData? data)
    {
        _lapStartTrackTemp = data?.TrackTemp ?? 0f;
        _lapEngineMapSum = 0;
        _engineMapSampleCount = 0;
        _tireWearAccumulator = 0f;
        _tireWearSampleCount = 0;
    }

    private void PublishCompetitorSurface(TelemetryData data)
    {
        CompetitorTracker.SetTrackLength(data.TrackLengthKm * 1000f);
        data.Competitors = CompetitorTracker.BuildSnapshot();

        if (data.Competitors.TryGetPlayer(out var playerEntry))
            data.GapToLeader = playerEntry.GapToLeader;
    }

    private void UpdateLeaderTracking(TelemetryData data)
    {
        var leader = CompetitorTracker.Leader;
        if (leader is null)
            return;

        data.LeaderCarId = leader.CarId;
        data.LeaderCurrentLap = leader.CurrentLap;
        data.LeaderLapDistancePercent = leader.LapDistancePercent;
        data.LeaderBestLapTime = TimeSpan.FromSeconds(leader.BestLapTime);
        data.LeaderLastLapTime = TimeSpan.FromSeconds(leader.LastLapTime);
    }

    /// <summary>
    /// Resolves the per-car learned prior from the active sim/track/car/fuel-mult/bop combination.
    ///
    /// Runs unconditionally each frame: a belated sim-build may arrive after the car context, and
    /// the blend still needs it — so it is refreshed on every frame, while the load stays keyed.
    /// </summary>
    private void RefreshPrior(TelemetryData data)
    {
        _currentSimBuild = data.SimBuild;

        if (string.IsNullOrEmpty(data.SimId) || string.IsNullOrEmpty(data.TrackId) ||
            string.IsNullOrEmpty(data.CarPath))
            return;

        var key = new FuelKnowledgeKey(
            data.SimId,
            LovelyCarDataNameCleaner.CleanName(data.TrackId),
            LovelyCarDataNameCleaner.CleanName(data.CarPath),
            data.FuelMult <= 0 ? 1 : data.FuelMult,
            data.BopSpec ?? string.Empty);

        // The store is read only when the key changes; the sim build above is still refreshed
        // every frame.
        if (key.Equals(_priorKey))
            return;

        _priorKey = key;
        _prior = key.IsComplete ? _knowledgeStore.Load(key) : null;
    }

    /// <summary>
    /// Persists the session's consumption statistics as learning data for next time.
    /// </summary>
    private void PersistLearning()
    {
        // Nothing is saved without a complete key or enough session laps, so short sessions never
        // alter the learned record.
        if (!_priorKey.IsComplete || !SessionData.HasSufficientData)
            return;

        var prior = _prior ?? new FuelKnowledgeRecord
        {
            Sim = _priorKey.Sim,
            TrackId = _priorKey.TrackId,
            CarId = _priorKey.CarId,
            FuelMult = _priorKey.FuelMult,
            Bop = _priorKey.Bop
        };

        var merged = prior.MergeSession(SessionData.AverageFuelPerLap, SessionData.SampleCount, DateTime.UtcNow) with
        {
            SimBuild = _currentSimBuild,
            FuelPerLapStdDev = SessionData.FuelPerLapStdDev
        };

        _knowledgeStore.Save(_priorKey, merged);
        _prior = merged;
    }

    private void CalculateFuelStrategy(TelemetryData data)
    {
        // A zero fuel multiplier means fuel is never consumed, so every fuel output is
        // neutralised.
        if (data.FuelMult == 0)
        {
            // Free refuelling: no fuel decision exists at all.
            data.FuelToFinish = 0f;
            data.FuelToAdd = float.NaN;
            data.FuelToAddAvailability = FuelToAddAvailability.FuelNotConsumed;
            data.PitStopsNeeded = 0;
            data.FuelDelta = 0f;
            data.LowFuelWarning = false;
            data.FuelConsumable = new ConsumableState(ConsumableKind.Fuel, data.FuelLevel, data.FuelCapacity,
                0f, 0f, 0f, 0f, 0f, false, false);

            // Virtual energy still gets its target for the remaining distance.
            ApplyVirtualEnergyTarget(data, EstimateRemainingDistance(data).Laps);

            return;
        }

        var predictedPerLap = SessionData.PredictFuelPerLap(data.EngineMap, 0f);

        // Falls back to the plain session average when the conditions model yields no positive
        // value.
        if (predictedPerLap <= 0f)
            predictedPerLap = SessionData.AverageFuelPerLap;

        // Blend the learned cross-session prior with the live prediction, weighted by how
        // much live data the session has gathered so far.
        var fuelPerLapFloat = RecencyWeightedFuelBlend.Blend(
            _prior, predictedPerLap, SessionData.SampleCount, DateTime.UtcNow, data.SimBuild);

        // With no consumption estimate there is nothing to plan against; the remaining outputs
        // keep their last values.
        if (fuelPerLapFloat <= 0f)
        {
            data.FuelToAdd = float.NaN;
            data.FuelToAddAvailability = FuelToAddAvailability.InsufficientData;
            return;
        }

        var remaining = EstimateRemainingDistance(data);

        data.EstimatedLapsRemaining = remaining.Crossings;
        data.ExtraLapProbability = remaining.ExtraLapProbability;
        data.ExtraLapLikely = remaining.ExtraLapProbability >= ExtraLapThreshold;

        // Half a lap of margin on top; e.g. 10.2 laps remaining at 2.5 L/lap needs (10.2 + 0.5) ×
        // 2.5 = 26.75 L.
        var fuelNeeded = (remaining.Laps + SafetyMarginLaps) * fuelPerLapFloat;

        data.FuelToFinish = fuelNeeded;
        data.FuelDelta = data.FuelLevel - fuelNeeded;
        data.FuelLapsRemaining = fuelPerLapFloat > 0
            ? data.FuelLevel / fuelPerLapFloat
            : 0f;
        data.FuelPerLap = fuelPerLapFloat;
        data.LowFuelWarning = data.FuelLapsRemaining < LowFuelWarningLaps;

        var deficit = data.FuelToFinish - data.FuelLevel;
        if (deficit > 0)
        {
            // Short of the distance plus margin: the deficit needs a stop.
            data.FuelToAdd = deficit;
            data.FuelToAddAvailability = FuelToAddAvailability.Available;
        }
        else
        {
            // Enough fuel to finish: a top-up is offered only while the surplus is under a lap's
            // worth, limited to the free space in the tank.
            var surplus = -deficit;
            // E.g. 2.5 L/lap with a 1.0 L surplus offers 1.5 L, capped by the tank's free space.
            var topUpNeeded = TopUpSurplusLaps * fuelPerLapFloat - surplus;
            var topUpHeadroom = data.FuelCapacity - data.FuelLevel;

            if (topUpNeeded > 0f && topUpHeadroom > 0f)
            {
                data.FuelToAdd = MathF.Min(topUpNeeded, topUpHeadroom);
                data.FuelToAddAvailability = FuelToAddAvailability.Available;
            }
            else
            {
                data.FuelToAdd = float.NaN;
                data.FuelToAddAvailability = FuelToAddAvailability.SufficientlyFueled;
            }
        }

        if (data.FuelCapacity > 0 && deficit > 0)
            data.PitStopsNeeded = (int)Math.Ceiling(deficit / data.FuelCapacity);
        else
            data.PitStopsNeeded = 0;

        data.InPitWindow = data.PitWindowOpen || data.PitStopRequired;

        data.FuelConsumable = new ConsumableState(
            ConsumableKind.Fuel,
            data.FuelLevel,
            data.FuelCapacity,
            fuelPerLapFloat,
            SessionData.FuelPerLapStdDev,
            data.FuelLapsRemaining,
            SafetyMarginLaps * fuelPerLapFloat,
            data.FuelToFinish,
            data.LowFuelWarning,
            true);

        // Virtual-energy sims still carry the fuel estimate; the virtual-energy target is layered on top.
        ApplyVirtualEnergyTarget(data, remaining.Laps);
    }

    /// <summary>
    /// Advances the virtual-energy simulator one frame and, on a lap crossing, banks the lap just
    /// completed against its fraction of a full-weight lap.
    /// </summary>
    /// <param name="data">Per-frame telemetry; the virtual-energy feed lives on it.</param>
    /// <param name="endedLap">The lap(s) the crossing just ended, or <c>null</c> if none did.</param>
    private void UpdateVirtualEnergy(TelemetryData data, LapQualityInfo? endedLap)
    {
        if (!IsVirtualEnergySource(data))
            return;

        _virtualEnergy.UpdateFrame(data.VirtualEnergyLevel);

        // Same crossing test as ProcessTelemetry; it must run before _lastProcessedLap is updated
        // there.
        if (data.CurrentLap > _lastProcessedLap && _lastProcessedLap > 0)
        {
            var weight = ConsumableLapWeight.Of(endedLap);
            _virtualEnergy.OnLapComplete(weight);

            // A lap weighted under half, or one over which the level rose, is flagged to the
            // availability resolver.
            var qualifyingSample = weight < 0.5f;

            _virtualEnergyAvailability.OnLap(_virtualEnergy.Level,
                qualifyingSample || Rose(_virtualEnergy.Level, _virtualEnergyLastLapLevel, VirtualEnergyNoiseEpsilon));

            // Stored every lap so Rose compares consecutive lap-end levels; -1 marks no reference
            // yet.
            _virtualEnergyLastLapLevel = _virtualEnergy.Level;
        }

        data.VirtualEnergyLapsRemaining = _virtualEnergy.RemainingLaps;
        data.VirtualEnergyPerLapPercent = _virtualEnergy.PerLapUsage * 100f;
        data.VirtualEnergyConsumable = ResolveVirtualEnergyState(data, 0f);
    }

    /// <summary>
    /// Fills a virtual-energy sim's target fields from its resolved consumable state, and folds the
    /// stops a charge shortfall demands into the fuel stop count.
    /// </summary>
    /// <param name="data">Per-frame telemetry, which receives the target.</param>
    /// <param name="targetLaps">Laps the charge must cover; 0 sets no target.</param>
    private void ApplyVirtualEnergyTarget(TelemetryData data, float targetLaps)
    {
        if (!IsVirtualEnergySource(data))
            return;

        var state = ResolveVirtualEnergyState(data, targetLaps);
        data.VirtualEnergyConsumable = state;

        if (state is not { } consumable)
            return;

        // Takes the larger count, so virtual energy can only add stops to the fuel plan, never
        // remove them.
        data.PitStopsNeeded = Math.Max(data.PitStopsNeeded, StopsNeeded(consumable));
    }

    /// <summary>
    /// The resolved virtual-energy state at this frame, or <c>null</c> while it has nothing useful
    /// to add.
    /// </summary>
    private ConsumableState? ResolveVirtualEnergyState(TelemetryData data, float targetLaps)
    {
        if (!IsVirtualEnergySource(data))
            return null;

        var resolution = _virtualEnergyAvailability.Resolve();

        // While the resolver sees no constraint, virtual energy adds nothing and the field stays
        // null.
        if (resolution.Constraint == ConsumableConstraint.Unlimited)
            return null;

        var lapUsage = _virtualEnergy.PerLapUsage;

        // The margin is half a lap's usage of the same consumable, mirroring the fuel safety margin.
        var margin = SafetyMarginLaps * lapUsage;

        // Target 0 sets no need; e.g. 8 laps at 0.11 per lap plus a 0.055 margin needs 0.935 of
        // the full charge.
        var needed = targetLaps > 0f ? targetLaps * lapUsage + margin : 0f;

        return new ConsumableState(
            ConsumableKind.VirtualEnergy,
            _virtualEnergy.Level,
            1f,
            lapUsage,
            PerLapStdDev: 0f,
            LapsRemaining: _virtualEnergy.RemainingLaps,
            Reserve: margin,
            NeededToTarget: needed,
            LowWarning: needed > 0f && _virtualEnergy.Level < needed,
            Constrained: resolution.Constraint == ConsumableConstraint.Constrained);
    }

    /// <summary>
    /// The remaining race distance and its distribution, for the session's completion mode:
    /// laps for a lap race, timed crossings for a timed one.
    /// </summary>
    private RemainingDistance EstimateRemainingDistance(TelemetryData data) =>
        data.IsTimedRace ? EstimateTimedRaceRemaining(data) : EstimateLapRaceRemaining(data);

    private static RemainingDistance EstimateLapRaceRemaining(TelemetryData data)
    {
        // Counts the current lap's unfinished part; e.g. lap 18 of 20 at 40% gives 20 − 18 + 1 −
        // 0.4 = 2.6.
        var laps = Math.Max(0f, data.TotalLaps - data.CurrentLap + 1 - data.LapDistancePercent);

        return new RemainingDistance((int)Math.Ceiling(laps), laps, ExtraLapProbability: 0f);
    }

    private readonly record struct RemainingDistance(int Crossings, float Laps, float ExtraLapProbability);

    /// <summary>
    /// Whether the active sim is Le Mans Ultimate with a live virtual-energy reading.
    /// </summary>
    private static bool IsVirtualEnergySource(TelemetryData data) =>
        string.Equals(data.SimId, "lmu", StringComparison.Ordinal) && data.VirtualEnergyLevel > 0f;

    /// <summary>
    /// True when <paramref name="current"/> is above <paramref name="previous"/> by more than
    /// <paramref name="epsilon"/>. False without a reference frame.
    /// </summary>
    private static bool Rose(float current, float previous, float epsilon)
        => previous >= 0f && current - previous > epsilon;

    /// <summary>
    /// Stops needed to cover the shortfall to the target, one full capacity per stop.
    /// </summary>
    private static int StopsNeeded(ConsumableState state)
    {
        var deficit = state.NeededToTarget - state.Level;

        return state.Capacity > 0f && deficit > 0f
            ? (int)Math.Ceiling(deficit / state.Capacity)
            : 0;
    }

    private RemainingDistance EstimateTimedRaceRemaining(TelemetryData data)
    {
        var fraction = 1f - data.LapDistancePercent;

        // With the clock run out, the player only finishes the current lap.
        if (data.SessionTimeRemaining <= 0f)
        {
            // The clock has run out: only the current lap remains.
            return new RemainingDistance(1, fraction, ExtraLapProbability: 0f);
        }

        var playerLapTime = EstimatePlayerLapTime(data);
        // No lap time from any source: zero distance, which leaves the plan empty rather than
        // guessed.
        if (playerLapTime <= 0f)
            return new RemainingDistance(0, 0f, 0f);

        // The leader sets the clock — their lap time and the moment of their next crossing.
        // Without a leader lap time, the player's own time stands in.
        var leader = CompetitorTracker.Leader;
        var leaderTimed = leader is not null &&
                          (leader.AverageLapTime > 0f ? leader.AverageLapTime : leader.BestLapTime) > 0f;

        var leaderTime = leaderTimed
            ? (leader!.AverageLapTime > 0f ? leader.AverageLapTime : leader.BestLapTime)
            : playerLapTime;

        // The leader's next crossing is measured from their lap position; without a leader, the
        // player's own position stands in.
        var firstCrossing = leader is not null
            ? (1f - leader.LapDistancePercent) * leaderTime
            : fraction * playerLapTime;

        // The leader's first line crossing at or after the clock ends; that crossing starts the
        // final lap.
        var crossingTime = FirstCrossingAtOrAfter(firstCrossing, leaderTime, data.SessionTimeRemaining);
        // Player crossings before the leader's final crossing; e.g. player at 60% with 100 s laps
        // crosses first at 40 s.
        var crossingsLeft = CrossingsUntil(fraction * playerLapTime, playerLapTime, crossingTime);

        // How far past the clock's end the leader's final crossing falls, as a fraction of a lap:
        // the closer to the end of the clock, the likelier an extra lap.
        var expectedFraction = (float)((crossingTime - data.SessionTimeRemaining) / leaderTime);
        var extraLapProbability = Math.Clamp(1f - expectedFraction, 0f, 1f);

        return new RemainingDistance(
            Crossings: crossingsLeft + 1,
            Laps: crossingsLeft + fraction,
            extraLapProbability);
    }

    /// <summary>
    /// The player's expected lap time: the qualifying-best-plus-fuel model once it has enough
    /// data, then the player's best lap, then the last lap, then the leader's average.
    /// </summary>
    private float EstimatePlayerLapTime(TelemetryData data)
    {
        if (SessionData.HasSufficientData && SessionData.QualifyingBestTime > 0f)
        {
            // The quick lap slowed by the weight of the fuel on board; e.g. 90 s + 50 L × 0.03 s/L
            // = 91.5 s.
            return SessionData.QualifyingBestTime +
                   data.FuelLevel * SessionData.TimePerLiterOfFuel;
        }

        if (data.BestLapTime > TimeSpan.Zero)
            return (float)data.BestLapTime.TotalSeconds;

        if (data.LastLapTime > TimeSpan.Zero)
            return (float)data.LastLapTime.TotalSeconds;

        var leader = CompetitorTracker.Leader;
        if (leader is { AverageLapTime: > 0f })
            return leader.AverageLapTime;

        return 0f;
    }

    /// <summary>
    /// The first crossing at or after <paramref name="time"/>: crossing #n
    /// happens at <c>firstCrossing + n × lapTime</c>.
    /// </summary>
    private static double FirstCrossingAtOrAfter(double firstCrossing, double lapTime, double time)
        => firstCrossing + CrossingsUntil(firstCrossing, lapTime, time) * lapTime;

    /// <summary>
    /// How many crossings lie before <paramref name="time"/>.
    /// </summary>
    private static int CrossingsUntil(double firstCrossing, double lapTime, double time)
        => Math.Max(0, (int)Math.Ceiling((time - firstCrossing) / lapTime - CrossingEpsilon));

    internal static SessionPhase ParseSessionPhase(string sessionType)
    {
        // Comparison is upper-case, so matching ignores the sim's casing.
        var lower = sessionType.ToUpperInvariant();

        // Check RACE before others so "RACE" doesn't accidentally match other words
        if (lower.Contains("RACE")) return SessionPhase.Racing;
        if (lower.Contains("QUAL")) return SessionPhase.Qualifying;
        if (lower.Contains("PRAC") || lower.Contains("TEST")) return SessionPhase.Practice;
        if (lower.Contains("WARM")) return SessionPhase.Warmup;
        if (lower.Contains("GRID") || lower.Contains("FORM")) return SessionPhase.Formation;
        if (lower.Contains("COOL") || lower.Contains("END")) return SessionPhase.Cooldown;

        return SessionPhase.Unknown;
    }

    private readonly record struct PendingLap(
        int LapNumber,
        float FuelAtStart,
        float FuelAtEnd,
        LapQualityInfo Quality,
        LapConditionsSnapshot Conditions,
        float MeasuredLapTime,
        float LastLapTimeBeforeCrossing,
        TimeSpan CrossingSessionTime);
}
