
/*
 * Collects per-lap fuel and lap-time samples during a session and turns them into fuel-per-lap
 * statistics and lap-time predictions. Callers set the phase, call OnLapStart to capture starting
 * fuel, then OnLapComplete (or RecordLap directly) when the lap ends. Each accepted lap is
 * cleaned, added to a bounded buffer under the lock and fed to the baseline, and then the weighted
 * mean, standard deviation and both regression models are recomputed. Lap-time prediction prefers
 * the multi-factor model and otherwise adjusts a qualifying or recent-lap reference linearly by
 * fuel. Reset returns every field and model to its starting state.
 */
namespace SimOs.Core.GameTelemetry.Fuel;

public sealed class SessionDataCollector
{
    /// <summary>
    /// Once the buffer is full, the oldest sample is dropped for each new one, so the statistics
    /// cover at most the latest 200 laps.
    /// </summary>
    private const int MaxSamples = 200;
    private const float MinValidLapTime = 30f;
    private const float MaxValidLapTime = 600f;
    /// <summary>
    /// Default seconds of lap time per liter, used until the lap-time model reaches FuelOnly fit.
    /// </summary>
    private const float FuelEffectPerLiter = 0.03f;

    /// <summary>
    /// Guards _samples and the statistics that are recomputed from it.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<FuelLapSample> _samples = new(MaxSamples);
    private readonly EnvironmentalBaseline _baseline = new();
    private readonly LapTimeRegressionModel _lapTimeModel = new();
    private readonly FuelConsumptionModel _fuelModel = new();

    private SessionPhase _currentPhase;
    private float _fuelAtLapStart;
    /// <summary>
    /// Highest lap number accepted so far; equal or lower numbers are ignored.
    /// </summary>
    private int _lastRecordedLap;

    public float QualifyingBestTime { get; private set; }
    public float QualifyingFuelLevel { get; private set; }
    public float RaceStartingFuel { get; private set; }
    public float TimePerLiterOfFuel { get; private set; } = FuelEffectPerLiter;
    public float AverageFuelPerLap { get; private set; }
    public float FuelPerLapStdDev { get; private set; }
    public float LastLapFuelUsed { get; private set; }
    public int SampleCount { get { lock (_lock) { return _samples.Count; } } }
    /// <summary>
    /// Counts buffered samples of any quality, so three dirty laps pass if the mean is positive.
    /// </summary>
    public bool HasSufficientData => SampleCount >= 3 && AverageFuelPerLap > 0f;
    public ModelFitLevel LapTimeFitLevel => _lapTimeModel.FitLevel;
    internal EnvironmentalBaseline Baseline => _baseline;
    internal LapTimeRegressionModel LapTimeModel => _lapTimeModel;
    internal FuelConsumptionModel FuelModel => _fuelModel;

    /// <summary>
    /// Copies under the lock so callers can iterate while RecordLap runs.
    /// </summary>
    internal FuelLapSample[] SnapshotSamples()
    {
        lock (_lock)
        {
            return _samples.ToArray();
        }
    }

    /// <summary>
    /// Lap numbering restarts per phase, so a new phase's lap 1 is accepted; setting the same phase
    /// again changes nothing.
    /// </summary>
    public void SetSessionPhase(SessionPhase phase)
    {
        if (_currentPhase != phase)
        {
            _currentPhase = phase;
            _lastRecordedLap = 0;
            _fuelAtLapStart = 0f;
        }
    }

    public void OnLapStart(int lapNumber, float fuelLevel)
    {
        _fuelAtLapStart = fuelLevel;
        // RaceStartingFuel is set only once, since it stays nonzero until Reset.
        if (lapNumber == 1 && _currentPhase == SessionPhase.Racing && RaceStartingFuel == 0f)
        {
            RaceStartingFuel = fuelLevel;
        }
    }

    /// <summary>
    /// If no OnLapStart came since the last phase change, start fuel is 0 and the lap records no
    /// fuel use.
    /// </summary>
    public void OnLapComplete(int lapNumber, float lapTime, float fuelLevel, LapQualityInfo quality, LapConditionsSnapshot conditions)
    {
        RecordLap(lapNumber, lapTime, _fuelAtLapStart, fuelLevel, quality, conditions);
    }

    public void RecordLap(int lapNumber, float lapTime, float fuelAtStart, float fuelAtEnd, LapQualityInfo quality, LapConditionsSnapshot conditions)
    {
        // Duplicate or out-of-order laps leave every field untouched.
        if (lapNumber <= _lastRecordedLap)
        {
            return;
        }

        _lastRecordedLap = lapNumber;

        var lapTimeValid = lapTime >= MinValidLapTime && lapTime <= MaxValidLapTime;
        if (!lapTimeValid)
        {
            // An invalid lap is still kept for fuel; its lap-time weight is zeroed below.
            lapTime = 0f;
        }
        else if (quality.DroppedSections != 0 && quality.EquivalentLapTime > 0f)
        {
            // Correction worked: keep the equivalent clean lap so the lap is still usable downstream.
            lapTime = quality.EquivalentLapTime;
        }

        // Example: 52.4 L at start and 49.9 L at end gives 2.5 L; a start of 0 means unknown and
        // gives 0.
        var fuelUsed = fuelAtStart > 0 ? fuelAtStart - fuelAtEnd : 0f;
        // Reports the measured figure before any equivalent substitution; a negative value
        // (refuel) or one above 20 L reads as 0.
        LastLapFuelUsed = (fuelUsed < 0 || fuelUsed > 20) ? 0f : fuelUsed;

        if (quality.DroppedSections != 0 && quality.EquivalentFuelUsed > 0f)
        {
            // Same idea for fuel: substitute the clean-only equivalent.
            fuelUsed = quality.EquivalentFuelUsed;
        }

        // Checked again because the substituted equivalent may also be out of range.
        if (fuelUsed < 0 || fuelUsed > 20)
        {
            fuelUsed = 0;
        }

        // Zeroes the fuel weight when fuel is unusable and the time weight when the lap time is
        // invalid, so the lap drops out of those statistics.
        quality = new LapQualityInfo(
            quality.Reasons,
            fuelUsed <= 0f || fuelAtStart <= 0f ? 0f : quality.FuelWeight,
            lapTimeValid ? quality.LapTimeWeight : 0f,
            quality.IncidentsDuringLap,
            quality.DroppedSections,
            quality.KeptFraction,
            quality.EquivalentLapTime,
            quality.EquivalentFuelUsed);

        var sample = new FuelLapSample(
            lapNumber,
            lapTime,
            fuelAtStart,
            fuelUsed,
            _currentPhase,
            quality,
            conditions);

        lock (_lock)
        {
            if (_samples.Count >= MaxSamples)
            {
                _samples.RemoveAt(0);
            }

            _samples.Add(sample);

            // Its starting fuel is stored as the reference for fuel-adjusted predictions.
            if (_currentPhase == SessionPhase.Qualifying && quality.IsEffectivelyClean && lapTimeValid)
            {
                if (QualifyingBestTime == 0f || lapTime < QualifyingBestTime)
                {
                    QualifyingBestTime = lapTime;
                    QualifyingFuelLevel = fuelAtStart;
                }
            }

            // Runs inside the lock so the baseline and the models see the same sample list.
            _baseline.Update(conditions.TrackTemp, conditions.EngineMap, lapTime, quality.LapTimeWeight);

            RecalculateStatistics();
        }
    }

    /// <summary>
    /// A dirty lap gets zero fuel and lap-time weights and default conditions.
    /// </summary>
    public void OnLapComplete(int lapNumber, float lapTime, float fuelLevel, bool wasCleanLap)
    {
        var quality = wasCleanLap
            ? LapQualityInfo.Clean(0)
            : new LapQualityInfo(LapInvalidReason.SimDirty, 0f, 0f, 0, 0, 1f, 0f, 0f);

        OnLapComplete(lapNumber, lapTime, fuelLevel, quality, LapConditionsSnapshot.Default);
    }

    public float PredictLapTimeAtFuel(float fuelLevel, float trackTemp, float avgTireWear, int engineMap)
    {
        if (!HasSufficientData)
        {
            return 0f;
        }

        var multiFactor = _lapTimeModel.Predict(fuelLevel, trackTemp, avgTireWear, engineMap, _baseline);
        // A result of 0 or less means the model gave no prediction.
        if (multiFactor > 0f)
        {
            return multiFactor;
        }

        return PredictLapTimeAtFuel(fuelLevel);
    }

    public float PredictLapTimeAtFuel(float fuelLevel)
    {
        if (!HasSufficientData)
        {
            return 0f;
        }

        float baseLapTime, baseFuel;

        // Prefer qualifying best if available
        if (QualifyingBestTime > 0)
        {
            baseLapTime = QualifyingBestTime;
            baseFuel = QualifyingFuelLevel;
        }
        else
        {
            lock (_lock)
            {
                // Use weighted average of recent clean laps
                float totalWeight = 0, weightedTime = 0, weightedFuel = 0;
                int count = 0;

                // Walks newest to oldest, taking at most 10 laps whose lap-time weight is above
                // 0.3.
                for (int i = _samples.Count - 1; i >= 0 && count < 10; i--)
                {
                    var sample = _samples[i];
                    if (sample.LapTimeWeight <= 0.3f)
                    {
                        continue;
                    }

                    // Weight by contribution to lap time
                    var weight = sample.LapTimeWeight;
                    totalWeight += weight;
                    weightedTime += weight * sample.LapTime;
                    weightedFuel += weight * sample.FuelAtStart;
                    count++;
                }

                // Gives no prediction when the combined weight is below 0.5.
                if (totalWeight < 0.5f)
                {
                    return 0f;
                }

                baseLapTime = weightedTime / totalWeight;
                baseFuel = weightedFuel / totalWeight;
            }
        }

        // Example: a 90.0 s reference at 40 L, predicted at 60 L with 0.03 s/L, gives 90 + 20 ×
        // 0.03 = 90.6 s.
        var fuelDifference = fuelLevel - baseFuel;
        var adjustment = fuelDifference * TimePerLiterOfFuel;

        return baseLapTime + adjustment;
    }

    public float PredictFuelPerLap(int engineMap, float paceDelta)
    {
        if (_fuelModel.IsFitted)
        {
            return _fuelModel.Predict(engineMap, paceDelta, _baseline);
        }

        // Gives 0 until a lap with usable fuel has been recorded.
        return AverageFuelPerLap;
    }

    public float[] PredictLapTimesForStint(float currentFuel, int lapsRemaining)
    {
        if (lapsRemaining <= 0 || AverageFuelPerLap <= 0)
        {
            return [];
        }

        var predictions = new float[lapsRemaining];
        var simulatedFuel = currentFuel;

        // Each lap is predicted at its starting fuel. With 10 L and 3 L/lap, the fuel levels used
        // are 10, 7, 4, 1, 0.
        for (int i = 0; i < lapsRemaining; i++)
        {
            predictions[i] = PredictLapTimeAtFuel(simulatedFuel);
            simulatedFuel -= AverageFuelPerLap;
            if (simulatedFuel < 0)
            {
                simulatedFuel = 0;
            }
        }

        return predictions;
    }

    /// <summary>
    /// Clears the samples under the lock, then restores every other field and model.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _samples.Clear();
        }

        _lastRecordedLap = 0;
        _fuelAtLapStart = 0;
        _currentPhase = SessionPhase.Unknown;
        QualifyingBestTime = 0;
        QualifyingFuelLevel = 0;
        RaceStartingFuel = 0;
        AverageFuelPerLap = 0;
        FuelPerLapStdDev = 0;
        LastLapFuelUsed = 0;
        TimePerLiterOfFuel = FuelEffectPerLiter;

        _baseline.Reset();
        _lapTimeModel.Reset();
        _fuelModel.Reset();
    }

    private void RecalculateStatistics()
    {
        float totalWeight = 0;
        float weightedSum = 0;
        float weightSquaredSum = 0;
        int count = 0;

        // Example: weights 1 and 0.5 on laps of 2.0 and 2.6 L give (2.0 + 1.3) / 1.5 = 2.2 L.
        for (int i = 0; i < _samples.Count; i++)
        {
            var sample = _samples[i];
            if (sample.FuelWeight <= 0 || sample.FuelUsed <= 0)
            {
                continue;
            }

            totalWeight += sample.FuelWeight;
            weightSquaredSum += sample.FuelWeight * sample.FuelWeight;
            weightedSum += sample.FuelWeight * sample.FuelUsed;
            count++;
        }

        // With no qualifying sample, the previous average is kept.
        if (totalWeight > 0)
        {
            AverageFuelPerLap = weightedSum / totalWeight;
        }

        // Total weight minus (sum of squared weights / total weight). For n laps of weight 1 this
        // is n − 1. The epsilon avoids dividing by zero.
        var denominator = totalWeight - weightSquaredSum / Math.Max(totalWeight, float.Epsilon);

        if (count >= 2 && denominator > 0f)
        {
            float variance = 0;
            for (int i = 0; i < _samples.Count; i++)
            {
                var sample = _samples[i];
                if (sample.FuelWeight <= 0 || sample.FuelUsed <= 0)
                {
                    continue;
                }

                var delta = sample.FuelUsed - AverageFuelPerLap;
                variance += sample.FuelWeight * delta * delta;
            }

            FuelPerLapStdDev = MathF.Sqrt(variance / denominator);
        }
        else
        {
            FuelPerLapStdDev = 0;
        }

        // Both models are refitted on the whole buffer after every recorded lap.
        _lapTimeModel.Fit(_samples, _baseline);
        _fuelModel.Fit(_samples, _baseline);

        // Once the lap-time model is fitted far enough, take the fuel effect from it.
        if (_lapTimeModel.FitLevel >= ModelFitLevel.FuelOnly)
        {
            // Once taken, the fitted fuel coefficient stays even if the fit level later drops.
            TimePerLiterOfFuel = _lapTimeModel.Beta1;
        }
    }
}
