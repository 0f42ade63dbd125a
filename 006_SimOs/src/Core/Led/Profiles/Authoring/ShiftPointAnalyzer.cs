using SimOs.Models;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// From a window of recent telemetry, computes per gear the RPM just before
/// each upshift, the shift point (= Redline), and a dwell histogram over the
/// gear's RPM range.
///
/// Pure function — no I/O, no state, no DI.
/// </summary>
public static class ShiftPointAnalyzer
{
    private const int DwellBinCount = 32;
    private const float FallbackRedlineFraction = 0.97f;

    /// <summary>
    /// Analyze recent telemetry frames. Returns per-gear shift points,
    /// samples, dwell histograms, and confidence flags.
    ///
    /// Redline = <paramref name="redlinePercentile"/>-th percentile of the RPM samples
    /// taken just before upshifts out of that gear (default 95th). Gears with too few
    /// upshift samples are flagged IsLowConfidence; gears with none take the nearest
    /// gear's Redline.
    /// </summary>
    public static ShiftAnalysis Analyze(
        IReadOnlyList<TelemetryData> frames,
        int minUpshiftsForConfidence = 3,
        double redlinePercentile = 0.95)
    {
        ArgumentNullException.ThrowIfNull(frames);

        var beforeShift = new Dictionary<int, List<float>>();   // rpm just before an upshift out of gear g
        var allRpmByGear = new Dictionary<int, List<float>>();  // every observed RPM while in gear g
        var highestGear = 0;
        var maxObservedRpm = 0f;

        // Single pass to gather per-gear samples.
        TelemetryData? previous = null;
        foreach (var frame in frames)
        {
            if (frame is null || frame.IsNull)
            {
                // A null or IsNull frame breaks the chain, so a gear change across a gap is never
                // counted as an upshift.
                previous = null;
                continue;
            }

            // Gear 0 and negative gears (neutral, reverse) add no dwell samples and never raise
            // the gear count.
            if (frame.Gear >= 1)
            {
                highestGear = Math.Max(highestGear, frame.Gear);
                GetOrAdd(allRpmByGear, frame.Gear).Add(frame.Rpm);
            }

            // The fallback Redline uses the larger of the reported MaxRpm and any observed Rpm, so
            // it works even when MaxRpm is zero.
            if (frame.MaxRpm > maxObservedRpm) maxObservedRpm = frame.MaxRpm;
            if (frame.Rpm > maxObservedRpm) maxObservedRpm = frame.Rpm;

            // Detect upshift transition: previous gear g → current gear g+1.
            if (previous is not null
                && !previous.IsNull
                && previous.Gear >= 1
                && frame.Gear == previous.Gear + 1)
            {
                // Just-before-shift RPM is in gear `previous.Gear`.
                GetOrAdd(beforeShift, previous.Gear).Add(previous.Rpm);
            }

            previous = frame;
        }

        // With no frame in gear 1 or above, the result still has one gear, so byGear is never
        // empty.
        var totalGears = Math.Max(1, highestGear);

        // First pass: compute per-gear Redline.
        var redlineByGear = new Dictionary<int, float?>();
        for (var gear = 1; gear <= totalGears; gear++)
        {
            var samples = beforeShift.TryGetValue(gear, out var values) ? values : new List<float>();
            redlineByGear[gear] = samples.Count > 0 ? (float)Percentile(samples, redlinePercentile) : null;
        }

        // Second pass: build per-gear analysis with confidence + interpolation.
        var byGear = new Dictionary<int, GearAnalysis>();
        for (var gear = 1; gear <= totalGears; gear++)
        {
            var samples = beforeShift.TryGetValue(gear, out var values) ? values : new List<float>();
            var dwellSource = allRpmByGear.TryGetValue(gear, out var gearRpm) ? gearRpm : new List<float>();

            // A gear with a Redline from fewer than minUpshiftsForConfidence samples is still
            // used, only flagged.
            var lowConfidence = samples.Count < minUpshiftsForConfidence;
            // Order of fallbacks: own percentile, then the nearest gear's percentile, then 97% of
            // the highest RPM seen, e.g. 8000 gives 7760; with no RPM at all it is 0.
            var redline = redlineByGear[gear]
                ?? NearestNeighbourRedline(redlineByGear, gear)
                ?? (maxObservedRpm > 0 ? maxObservedRpm * FallbackRedlineFraction : 0f);

            var minRpm = dwellSource.Count > 0 ? dwellSource.Min() : 0f;
            var maxRpm = dwellSource.Count > 0 ? dwellSource.Max() : 0f;
            var histogram = BuildDwellHistogram(dwellSource, minRpm, maxRpm);

            byGear[gear] = new GearAnalysis(
                RedlineRpm: redline,
                NeedsReview: lowConfidence,
                UpshiftRpms: samples,
                DwellHistogram: histogram,
                MinRpm: minRpm,
                MaxRpm: maxRpm);
        }

        return new ShiftAnalysis(totalGears, byGear);
    }

    private static List<float> GetOrAdd(IDictionary<int, List<float>> map, int key)
    {
        if (!map.TryGetValue(key, out var list))
        {
            list = new List<float>();
            map[key] = list;
        }
        return list;
    }

    /// <summary>
    /// On a tie the lower gear wins because the left side is checked first.
    /// </summary>
    private static float? NearestNeighbourRedline(IReadOnlyDictionary<int, float?> redlineByGear, int gear)
    {
        // ±1, ±2, …: pick the closest gear with a non-null Redline.
        for (var offset = 1; offset < redlineByGear.Count; offset++)
        {
            if (redlineByGear.TryGetValue(gear - offset, out var left) && left.HasValue) return left.Value;
            if (redlineByGear.TryGetValue(gear + offset, out var right) && right.HasValue) return right.Value;
        }

        return null;
    }

    private static int[] BuildDwellHistogram(IReadOnlyList<float> samples, float minRpm, float maxRpm)
    {
        var bins = new int[DwellBinCount];
        // A gear with one distinct RPM gives an all-zero histogram, avoiding division by a zero
        // range.
        if (samples.Count == 0 || maxRpm <= minRpm)
        {
            return bins;
        }

        var range = maxRpm - minRpm;
        foreach (var rpm in samples)
        {
            var t = (rpm - minRpm) / range;          // 0..1
            var bin = (int)(t * DwellBinCount);
            // t is exactly 1 at maxRpm, which would index bin 32; it is folded into the last bin.
            if (bin >= DwellBinCount) bin = DwellBinCount - 1;
            if (bin < 0) bin = 0;
            bins[bin] += 1;
        }

        return bins;
    }

    private static double Percentile(IReadOnlyList<float> values, double percentile)
    {
        if (values.Count == 0) return 0;
        if (values.Count == 1) return values[0];

        var p = Math.Clamp(percentile, 0.0, 1.0);
        var sorted = values.OrderBy(v => v).ToArray();
        // Linear interpolation between sorted ranks: five samples at p = 0.95 give idx 3.8, so the
        // result is sorted[3] + 0.8 * (sorted[4] - sorted[3]).
        var idx = p * (sorted.Length - 1);
        var lo = (int)Math.Floor(idx);
        var hi = (int)Math.Ceiling(idx);
        var frac = idx - lo;
        return sorted[lo] + frac * (sorted[hi] - sorted[lo]);
    }
}
