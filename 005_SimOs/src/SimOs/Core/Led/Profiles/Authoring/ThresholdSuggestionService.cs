/*
 * Proposes thresholds for a row of LEDs between floor and redline, one per LED. Suggest picks a
 * spacing: linear, a power curve that packs later LEDs toward redline, or quantiles of a dwell
 * histogram. The histogram mode falls back to linear when it has no positive weight. Each strategy
 * yields raw doubles that ToAscendingIntegers rounds and forces to be strictly increasing.
 */
namespace SimOs.Core.Led.Profiles.Authoring;

public static class ThresholdSuggestionService
{
    /// <summary>
    /// With this exponent the middle LED sits at 1 - 0.5^1.6 ≈ 0.67 of the span. For floor 3000 and
    /// redline 7000 that is 5680, where even spacing would give 5000.
    /// </summary>
    private const double WeightedExponent = 1.6;

    public static int[] Suggest(
        int redline,
        int floor,
        int ledCount,
        SpreadMode mode,
        int[]? dwellHistogram = null)
    {
        if (ledCount <= 0)
        {
            return System.Array.Empty<int>();
        }
        if (ledCount == 1)
        {
            // A single LED gets the lower of the two bounds.
            return new[] { System.Math.Min(floor, redline) };
        }
        var raw = mode switch
        {
            SpreadMode.WeightedToTop => Weighted(redline, floor, ledCount),
            SpreadMode.DwellBased => DwellBased(redline, floor, ledCount, dwellHistogram),
            _ => Even(redline, floor, ledCount)
        };
        return ToAscendingIntegers(raw);
    }

    private static double[] Even(int redline, int floor, int ledCount)
    {
        var values = new double[ledCount];
        var span = redline - floor;
        for (var index = 0; index < ledCount; index++)
        {
            // Index 0 maps to floor and the last index to redline; for example, 5 LEDs from 3000
            // to 7000 give 3000, 4000, 5000, 6000, 7000.
            var fraction = index / (double)(ledCount - 1);
            values[index] = floor + span * fraction;
        }
        return values;
    }

    private static double[] Weighted(int redline, int floor, int ledCount)
    {
        var values = new double[ledCount];
        var span = redline - floor;
        for (var index = 0; index < ledCount; index++)
        {
            var linear = index / (double)(ledCount - 1);
            var curve = 1d - System.Math.Pow(1d - linear, WeightedExponent);
            values[index] = floor + span * curve;
        }
        return values;
    }

    private static double[] DwellBased(int redline, int floor, int ledCount, int[]? dwellHistogram)
    {
        if (dwellHistogram == null || dwellHistogram.Length <= 0)
        {
            return Even(redline, floor, ledCount);
        }
        long totalDwell = 0;
        foreach (var weight in dwellHistogram)
        {
            // Negative weights are ignored here and in QuantileBin, so they neither add to nor
            // subtract from the mass.
            if (weight > 0)
            {
                totalDwell += weight;
            }
        }
        if (totalDwell <= 0)
        {
            return Even(redline, floor, ledCount);
        }
        var span = redline - floor;
        var binCount = dwellHistogram.Length;
        var values = new double[ledCount];
        for (var index = 0; index < ledCount; index++)
        {
            // LED i targets the (i+1)/ledCount share of the dwell mass, so the first LED sits
            // above floor and the last lands at the end of the last non-empty bin.
            var targetMass = totalDwell * ((index + 1d) / ledCount);
            var binPosition = QuantileBin(dwellHistogram, targetMass);
            // Bin positions are scaled so the end of the last bin maps to redline; a single-bin
            // histogram maps everything to floor.
            var normalized = binCount > 1 ? binPosition / binCount : 0d;
            values[index] = floor + span * System.Math.Clamp(normalized, 0d, 1d);
        }
        return values;
    }

    /// <summary>
    /// Returns the fractional bin position where cumulative weight reaches targetMass,
    /// interpolating inside that bin. For histogram [2, 2], target 2 gives 1.0 and target 4 gives
    /// 2.0, so two LEDs land at the span midpoint and at redline.
    /// </summary>
    private static double QuantileBin(int[] histogram, double targetMass)
    {
        long cumulative = 0;
        for (var bin = 0; bin < histogram.Length; bin++)
        {
            var weight = System.Math.Max(0, histogram[bin]);
            if (weight == 0)
            {
                continue;
            }
            long next = cumulative + weight;
            if (next >= targetMass)
            {
                var intra = (targetMass - cumulative) / weight;
                return bin + System.Math.Clamp(intra, 0d, 1d);
            }
            cumulative = next;
        }
        // Reached only if targetMass exceeds the summed positive weight; the position is then the
        // end of the histogram.
        return histogram.Length;
    }

    private static int[] ToAscendingIntegers(double[] raw)
    {
        var values = new int[raw.Length];
        for (var index = 0; index < raw.Length; index++)
        {
            var rounded = (int)System.Math.Round(raw[index], System.MidpointRounding.AwayFromZero);
            // Rounding can make neighbours equal, so a value is bumped to one above its
            // predecessor. This can push values past redline: 5 even LEDs from 6000 to 6002 become
            // 6000, 6001, 6002, 6003, 6004.
            if (index > 0 && rounded <= values[index - 1])
            {
                rounded = values[index - 1] + 1;
            }
            values[index] = rounded;
        }
        return values;
    }
}
