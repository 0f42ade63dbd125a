/*
 * Learns a per-lap fuel burn model from recorded laps. EnvironmentalBaseline averages track
 * temperature, engine map and lap time over its first three laps with enough lap-time weight, then
 * lets them drift slowly. FuelConsumptionModel.Fit uses the baseline's map and lap time as
 * reference points. It regresses each lap's fuel used on an intercept, the map offset and the pace
 * offset, weighting each lap by its FuelLapSample fuel weight. Fits outside fixed physical bounds
 * fall back to a weighted mean, and Predict evaluates the result for a given map and pace delta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using MessagePack.Formatters;

namespace SimOs.Core.GameTelemetry.Fuel
{
    /// <summary>
    /// Example: track temperatures of 30, 32 and 34 over the first three accepted laps set a base
    /// of 32. A later 34 drifts it to 0.9·32 + 0.1·34 = 32.2, while 41 (more than 8 away) replaces
    /// it outright. Engine map and lap time always drift, with no jump check.
    /// </summary>
    internal sealed class EnvironmentalBaseline
    {
        private const int EstablishmentLaps = 3;
        private const double BaselineDriftAlpha = 0.1;
        private const float WeatherDiscontinuityThreshold = 8f;

        public float BaseTrackTemp { get; private set; }
        public float BaseEngineMap { get; private set; }
        public float BaseReferenceLapTime { get; private set; }
        public bool IsEstablished { get; private set; }

        private int _lapsObserved;
        private float _accumTrackTemp;
        private float _accumEngineMap;
        private float _accumReferenceLapTime;

        public void Update(float trackTemp, int engineMap, float lapTime, float lapTimeWeight)
        {
            // Skip out/in-laps and invalidated laps
            if (lapTimeWeight < 0.3f) return;

            // Laps rejected by the weight gate above do not count toward the three needed to
            // establish the baseline.
            _lapsObserved++;

            if (!IsEstablished)
            {
                // Accumulate for initial baseline
                _accumTrackTemp += trackTemp;
                _accumEngineMap += engineMap;
                _accumReferenceLapTime += lapTime;

                if (_lapsObserved >= EstablishmentLaps)
                {
                    BaseTrackTemp = _accumTrackTemp / EstablishmentLaps;
                    BaseEngineMap = _accumEngineMap / EstablishmentLaps;
                    BaseReferenceLapTime = _accumReferenceLapTime / EstablishmentLaps;
                    IsEstablished = true;
                }
            }
            else
            {
                // Slow drift with weather discontinuity detection
                if (MathF.Abs(trackTemp - BaseTrackTemp) > WeatherDiscontinuityThreshold)
                {
                    BaseTrackTemp = trackTemp; // Reset on weather discontinuity
                }
                else
                {
                    BaseTrackTemp = (float)((1.0 - BaselineDriftAlpha) * BaseTrackTemp + BaselineDriftAlpha * trackTemp);
                }

                BaseEngineMap = (float)((1.0 - BaselineDriftAlpha) * BaseEngineMap + BaselineDriftAlpha * engineMap);
                BaseReferenceLapTime = (float)((1.0 - BaselineDriftAlpha) * BaseReferenceLapTime + BaselineDriftAlpha * lapTime);
            }
        }

        public void Reset()
        {
            BaseTrackTemp = 0f;
            BaseEngineMap = 0f;
            BaseReferenceLapTime = 0f;
            IsEstablished = false;
            _lapsObserved = 0;
            _accumTrackTemp = 0f;
            _accumEngineMap = 0f;
            _accumReferenceLapTime = 0f;
        }
    }

    internal sealed class FuelConsumptionModel
    {
        private const double MinBaseConsumption = 0.5;    // No physical car burns less
        private const double MaxBaseConsumption = 20.0;   // No physical class burns more
        private const double MaxMapCoeff = 0.5;           // Map can't dominate consumption
        private const double MaxPaceDeltaCoeff = 0.05;    // Upper bound on fuel per second of pace delta
        private const double MinEffectiveSamples = 3.0;   // Effective-count threshold for WLS

        public float Gamma0 { get; private set; }  // Base consumption
        public float Gamma1 { get; private set; }  // Map coefficient
        public float Gamma2 { get; private set; }  // Pace coefficient
        public bool IsFitted { get; private set; }

        public void Fit(IReadOnlyList<FuelLapSample> samples, EnvironmentalBaseline baseline)
        {
            var n = samples.Count;
            var X = new double[n, 3];
            var y = new double[n];
            var w = new double[n];
            // Without an established baseline, the map column holds the raw map and the pace
            // column is zero.
            var mapRef = baseline.IsEstablished ? baseline.BaseEngineMap : 0f;
            var paceRef = baseline.IsEstablished ? baseline.BaseReferenceLapTime : 0f;

            for (var i = 0; i < n; i++)
            {
                var s = samples[i];
                y[i] = s.FuelUsed;
                w[i] = s.FuelWeight;

                // Zero-burn laps are excluded the same way zero-weight laps are —
                // a recorded 0 is a reading lost, never a measured no-burn lap.
                if (s.FuelUsed <= 0f)
                {
                    w[i] = 0.0;
                }

                X[i, 0] = 1.0;
                X[i, 1] = s.Conditions.EngineMap - mapRef;
                // A pace delta is real signal only once a reference pace exists; with
                // none, the regressor stays silent rather than leaking the lap time in.
                X[i, 2] = paceRef > 0f && s.LapTime > 0f ? s.LapTime - paceRef : 0.0;
            }

            // With fewer than three effective samples, no fitted slope is trusted, and the
            // weighted mean is used instead.
            if (WeightedLeastSquaresSolver.EffectiveSampleCount(w) < MinEffectiveSamples)
            {
                FallBackToAverage(samples);
                return;
            }

            var coeffs = WeightedLeastSquaresSolver.Solve(X, y, w);

            // A failed solve or any coefficient outside the bounds above discards the fit.
            // Example: an intercept of 25 L per lap or a map coefficient of 0.6 each fall back.
            if (coeffs == null || coeffs[0] < MinBaseConsumption || coeffs[0] > MaxBaseConsumption ||
                Math.Abs(coeffs[1]) > MaxMapCoeff || Math.Abs(coeffs[2]) > MaxPaceDeltaCoeff)
            {
                FallBackToAverage(samples);
                return;
            }

            Gamma0 = (float)coeffs[0];
            Gamma1 = (float)coeffs[1];
            Gamma2 = (float)coeffs[2];
            IsFitted = true;
        }

        public float Predict(int engineMap, float paceDelta, EnvironmentalBaseline baseline)
        {
            // Unfitted, this returns Gamma0, which is 0 after Reset or after a fallback that found
            // no weighted burn.
            if (!IsFitted) return Gamma0;

            // With no baseline, the map offset is 0. Example: Gamma0 2.8, Gamma1 0.1 and Gamma2
            // 0.02, with the map 2 steps above base and a paceDelta of −1 s, predict 2.8 + 0.2 −
            // 0.02 = 2.98. Results never drop below 0.1.
            var deltaMap = engineMap - (baseline.IsEstablished ? baseline.BaseEngineMap : engineMap);
            return MathF.Max(0.1f, Gamma0 + Gamma1 * deltaMap + Gamma2 * paceDelta);
        }

        public void Reset()
        {
            Gamma0 = Gamma1 = Gamma2 = 0f;
            IsFitted = false;
        }

        /// <summary>
        /// Example: 3.0 L at weight 1, 2.0 L at weight 0.5 and a 0 L lap give (3.0 + 1.0) / 1.5 ≈
        /// 2.67. With no positive total weight, the model stays unfitted.
        /// </summary>
        private void FallBackToAverage(IReadOnlyList<FuelLapSample> samples)
        {
            double sumWeight = 0;
            double sumWeightedFuel = 0;
            for (var i = 0; i < samples.Count; i++)
            {
                // A lost reading (0 L) must never dull the average: it carries no
                // information about the car's consumption, only about the recorder.
                if (samples[i].FuelUsed <= 0f) continue;

                var weight = samples[i].FuelWeight;
                sumWeight += weight;
                sumWeightedFuel += weight * samples[i].FuelUsed;
            }

            Gamma0 = sumWeight > 0 ? (float)(sumWeightedFuel / sumWeight) : 0f;
            Gamma1 = 0f;
            Gamma2 = 0f;
            IsFitted = sumWeight > 0;
        }
    }

    /// <summary>Recorded fuel for one completed lap, carrying its contamination.</summary>
    public readonly struct FuelLapSample
    {
        public FuelLapSample(
            int lapNumber,
            float lapTime,
            float fuelAtStart,
            float fuelUsed,
            SessionPhase sessionPhase,
            LapQualityInfo quality,
            LapConditionsSnapshot conditions)
        {
            LapNumber = lapNumber;
            LapTime = lapTime;
            FuelAtStart = fuelAtStart;
            FuelUsed = fuelUsed;
            SessionPhase = sessionPhase;
            Quality = quality;
            Conditions = conditions;
        }

        /// <summary>
        /// Maps a plain validity flag to quality: Clean(0) when valid, otherwise a SimDirty quality
        /// with fixed values. Conditions are left at their defaults.
        /// </summary>
        public FuelLapSample(int lapNumber, float lapTime, float fuelAtStart, float fuelUsed, SessionPhase sessionPhase, bool isValid)
        {
            LapNumber = lapNumber;
            LapTime = lapTime;
            FuelAtStart = fuelAtStart;
            FuelUsed = fuelUsed;
            SessionPhase = sessionPhase;
            Quality = isValid
                ? LapQualityInfo.Clean(0)
                : new LapQualityInfo(LapInvalidReason.SimDirty, 0f, 0f, 0, 0u, 1f, 0f, 0f);
            Conditions = LapConditionsSnapshot.Default;
        }

        public int LapNumber { get; }
        /// <summary>Lap time in seconds.</summary>
        public float LapTime { get; }
        /// <summary>Absolute fuel reading when this lap began, in litres.</summary>
        public float FuelAtStart { get; }
        /// <summary>Fuel drawn during this lap, in litres.</summary>
        public float FuelUsed { get; }
        /// <summary>Absolute fuel reading when this lap ended, in litres.</summary>
        public float FuelAtEnd => FuelAtStart - FuelUsed;
        public SessionPhase SessionPhase { get; }
        public LapQualityInfo Quality { get; }
        public LapConditionsSnapshot Conditions { get; }

        /// <summary>
        /// FuelWeight is the per-lap weight used by both the regression and the fallback mean in
        /// FuelConsumptionModel.
        /// </summary>
        public float FuelWeight => Quality.FuelWeight;
        public float LapTimeWeight => Quality.LapTimeWeight;
        public bool IsValid => Quality.IsEffectivelyClean;
        public bool IsQualifyingLap => SessionPhase == SessionPhase.Qualifying;
        public bool IsRaceLap => SessionPhase == SessionPhase.Racing;
    }
}
