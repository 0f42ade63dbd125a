/*
 * Fits lap time as a weighted least-squares function of fuel at lap start, and, when the
 * environmental baseline is established, also of track temperature and engine map offsets from
 * that baseline and of one minus tire wear. Fit tries the full model, then the fuel-only model,
 * then a weighted mean with a default fuel slope. It accepts the first whose effective sample
 * count and coefficient bounds hold. The Beta properties and FitLevel hold the accepted fit, and
 * Predict evaluates it.
 */
namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Weighted least-squares lap-time model: lap time against fuel load, plus track
/// temperature, tire wear and engine map once an environmental baseline is
/// established. Falls back to a fuel-only fit, then to a flat weighted average.
/// </summary>
internal sealed class LapTimeRegressionModel
{
    /// <summary>
    /// Plausibility bounds: a fit with any coefficient outside its range is rejected and the next
    /// simpler model is tried.
    /// </summary>
    private const double MinFuelCoeff = 0.005;
    private const double MaxFuelCoeff = 0.15;
    private const double MinTrackTempCoeff = -0.1;
    private const double MaxTrackTempCoeff = 0.1;
    private const double MinTireWearCoeff = 0.0;
    private const double MaxTireWearCoeff = 3.0;
    private const double MinEngineMapCoeff = -0.5;
    private const double MaxEngineMapCoeff = 0.5;

    private const double MinEffectiveSamplesFullModel = 8.0;
    private const double MinEffectiveSamplesFuelModel = 3.0;
    /// <summary>
    /// Seconds per unit of fuel assumed by the flat-average fallback.
    /// </summary>
    private const float FuelEffectDefault = 0.03f;

    public ModelFitLevel FitLevel { get; private set; } = ModelFitLevel.None;
    public float Beta0 { get; private set; }
    public float Beta1 { get; private set; }
    public float Beta2 { get; private set; }
    public float Beta3 { get; private set; }
    public float Beta4 { get; private set; }

    public void Fit(IReadOnlyList<FuelLapSample> samples, EnvironmentalBaseline baseline)
    {
        if (TryFitFull(samples, baseline))
        {
            return;
        }

        if (TryFitFuelOnly(samples))
        {
            return;
        }

        TryFitFlatAverage(samples);
    }

    /// <summary>
    /// Returns 0 while unfitted; the environmental terms apply only for a full fit with an
    /// established baseline, otherwise only intercept plus fuel slope. The result is floored at
    /// zero.
    /// </summary>
    public float Predict(float fuelLoad, float trackTemp, float avgTireWear, int engineMap, EnvironmentalBaseline baseline)
    {
        if (FitLevel == ModelFitLevel.None)
        {
            return 0f;
        }

        float time = Beta0 + (Beta1 * fuelLoad);
        if (FitLevel == ModelFitLevel.Full && baseline.IsEstablished)
        {
            time += Beta2 * (trackTemp - baseline.BaseTrackTemp);
            time += Beta3 * (1f - avgTireWear);
            time += Beta4 * (engineMap - baseline.BaseEngineMap);
        }

        return MathF.Max(time, 0f);
    }

    public void Reset()
    {
        FitLevel = ModelFitLevel.None;
        Beta0 = 0f;
        Beta1 = 0f;
        Beta2 = 0f;
        Beta3 = 0f;
        Beta4 = 0f;
    }

    /// <summary>
    /// Columns are intercept, fuel at start, track temperature minus base, one minus average tire
    /// wear, and engine map minus base, matching Beta0..Beta4 in Predict.
    /// </summary>
    private bool TryFitFull(IReadOnlyList<FuelLapSample> samples, EnvironmentalBaseline baseline)
    {
        if (!baseline.IsEstablished)
        {
            return false;
        }

        int count = samples.Count;
        var design = new double[count, 5];
        var lapTimes = new double[count];
        var weights = new double[count];
        for (int i = 0; i < count; i++)
        {
            FuelLapSample sample = samples[i];
            weights[i] = sample.LapTimeWeight;
            lapTimes[i] = sample.LapTime;
            design[i, 0] = 1d;
            design[i, 1] = sample.FuelAtStart;
            design[i, 2] = sample.Conditions.TrackTemp - baseline.BaseTrackTemp;
            design[i, 3] = 1d - sample.Conditions.AverageTireWear;
            design[i, 4] = sample.Conditions.EngineMap - baseline.BaseEngineMap;
        }

        // Needs at least 8 effective samples, judged from the lap-time weights, before solving.
        if (WeightedLeastSquaresSolver.EffectiveSampleCount(weights) < MinEffectiveSamplesFullModel)
        {
            return false;
        }

        // A null result from the solver means no solution, and the fallback is tried.
        var coefficients = WeightedLeastSquaresSolver.Solve(design, lapTimes, weights);
        if (coefficients == null)
        {
            return false;
        }

        if (coefficients[1] < MinFuelCoeff || coefficients[1] > MaxFuelCoeff)
        {
            return false;
        }

        if (coefficients[2] < MinTrackTempCoeff || coefficients[2] > MaxTrackTempCoeff)
        {
            return false;
        }

        if (coefficients[3] < MinTireWearCoeff || coefficients[3] > MaxTireWearCoeff)
        {
            return false;
        }

        if (coefficients[4] < MinEngineMapCoeff || coefficients[4] > MaxEngineMapCoeff)
        {
            return false;
        }

        // Betas and FitLevel change only after every bound has passed, so a rejected fit leaves
        // them for the next attempt to set.
        Beta0 = (float)coefficients[0];
        Beta1 = (float)coefficients[1];
        Beta2 = (float)coefficients[2];
        Beta3 = (float)coefficients[3];
        Beta4 = (float)coefficients[4];
        FitLevel = ModelFitLevel.Full;
        return true;
    }

    /// <summary>
    /// The same weighted fit with intercept and fuel columns only, needing 3 effective samples; the
    /// environmental betas are zeroed.
    /// </summary>
    private bool TryFitFuelOnly(IReadOnlyList<FuelLapSample> samples)
    {
        int count = samples.Count;
        var design = new double[count, 2];
        var lapTimes = new double[count];
        var weights = new double[count];
        for (int i = 0; i < count; i++)
        {
            FuelLapSample sample = samples[i];
            weights[i] = sample.LapTimeWeight;
            lapTimes[i] = sample.LapTime;
            design[i, 0] = 1d;
            design[i, 1] = sample.FuelAtStart;
        }

        if (WeightedLeastSquaresSolver.EffectiveSampleCount(weights) < MinEffectiveSamplesFuelModel)
        {
            return false;
        }

        var coefficients = WeightedLeastSquaresSolver.Solve(design, lapTimes, weights);
        if (coefficients == null)
        {
            return false;
        }

        if (coefficients[1] < MinFuelCoeff || coefficients[1] > MaxFuelCoeff)
        {
            return false;
        }

        Beta0 = (float)coefficients[0];
        Beta1 = (float)coefficients[1];
        Beta2 = 0f;
        Beta3 = 0f;
        Beta4 = 0f;
        FitLevel = ModelFitLevel.FuelOnly;
        return true;
    }

    private void TryFitFlatAverage(IReadOnlyList<FuelLapSample> samples)
    {
        double weightSum = 0d;
        double weightedTime = 0d;
        double weightedFuel = 0d;
        for (int i = 0; i < samples.Count; i++)
        {
            double weight = samples[i].LapTimeWeight;
            weightSum += weight;
            weightedTime += weight * samples[i].LapTime;
            weightedFuel += weight * samples[i].FuelAtStart;
        }

        // A total weight under 0.5 leaves the model unfitted, so Predict returns 0.
        if (weightSum < 0.5)
        {
            FitLevel = ModelFitLevel.None;
            return;
        }

        // The intercept makes the prediction at the weighted mean fuel equal the weighted mean
        // time: a mean of 90 s at 40 L gives Beta0 = 90 − 0.03 × 40 = 88.8, and predicting at 40 L
        // returns 90.
        Beta0 = (float)((weightedTime / weightSum) - (FuelEffectDefault * (weightedFuel / weightSum)));
        Beta1 = FuelEffectDefault;
        Beta2 = 0f;
        Beta3 = 0f;
        Beta4 = 0f;
        FitLevel = ModelFitLevel.FlatAverage;
    }
}
