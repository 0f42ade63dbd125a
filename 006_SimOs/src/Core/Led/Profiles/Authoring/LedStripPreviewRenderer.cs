using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// Pure evaluation: given a profile, an rpm and an explicit flash-phase flag, returns the
/// color each of the <see cref="LovelyCarDataLedProfile.LedNumber"/> strip positions should
/// display right now — or <c>null</c> for a position that should stay dark. The flash phase
/// is not read internally — the caller owns it and passes it in as <paramref name="flashOn"/>.
///
/// Each position k lights once rpm has reached <c>GetGearThresholds(gear)[k+1]</c>. Once rpm
/// has also reached the first threshold:
///   RedlineFlash off — solid stripColors[k].
///   RedlineFlash on  — RedlineColor while flashOn, dark otherwise.
/// Positions past the end of stripColors use its last entry; an empty stripColors falls
/// back to RedlineColor.
/// </summary>
public static class LedStripPreviewRenderer
{
    /// <returns>Exactly <c>Math.Max(0, profile.LedNumber)</c> entries. Never null; an empty
    /// array when LedNumber is 0.</returns>
    public static IReadOnlyList<RgbColor?> Render(LovelyCarDataLedProfile profile, float rpm, int gear, bool flashOn)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // A negative LedNumber is treated as zero LEDs.
        int count = Math.Max(0, profile.LedNumber);
        var result = new RgbColor?[count];
        // Zero or negative rpm, including engine off, leaves every LED dark.
        if (count == 0 || rpm <= 0f)
        {
            return result;
        }

        int[] thresholds = profile.GetGearThresholds(gear);
        // A gear with no thresholds yields all-dark output.
        if (thresholds.Length == 0)
        {
            return result;
        }

        RgbColor[] stripColors = profile.StripColors;
        int firstThreshold = thresholds[0];
        // Index 0 is the redline trigger, not an LED; a non-positive first threshold disables
        // flashing entirely.
        bool redlineCrossed = firstThreshold > 0 && rpm >= firstThreshold;
        bool flashEnabled = profile.HasRedlineFlash;
        RgbColor redlineColor = profile.RedlineColor;

        for (int i = 0; i < count; i++)
        {
            // LED i uses thresholds[i+1] because slot 0 is the redline.
            int thresholdIndex = i + 1;
            // Fewer thresholds than LEDs leave the remaining positions dark.
            if (thresholdIndex >= thresholds.Length)
            {
                break;
            }

            int threshold = thresholds[thresholdIndex];
            if (rpm < threshold)
            {
                // Continue, not break: thresholds are not assumed ascending, so a later LED may
                // still light.
                continue;
            }

            RgbColor ledColor = stripColors.Length > 0
                ? stripColors[Math.Min(i, stripColors.Length - 1)]
                : redlineColor;

            if (!redlineCrossed)
            {
                result[i] = ledColor;
            }
            else if (!flashEnabled)
            {
                result[i] = ledColor;
            }
            else if (flashOn)
            {
                result[i] = redlineColor;
            }
        }

        return result;
    }
}
