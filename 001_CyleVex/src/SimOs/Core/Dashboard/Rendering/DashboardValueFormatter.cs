/*
 * Turns raw telemetry numbers into dashboard text, selected by short format codes.
 * TryFormatUnavailable supplies placeholders when there is no value. TryFormatDuration handles the
 * clock and lap-time codes. TryFormatCustom handles the gear, "S"/"SF" smart-decimal, "p" percent
 * and "N%" auto-percent codes. Each Try method returns false with a null result for a code it does
 * not recognise. ScaleForFormat decides how a stored value is scaled before formatting, and it
 * reuses the same percent-code parsing as TryFormatCustom.
 */
using System;
using System.Globalization;

namespace SimOs.Core.Dashboard.Rendering;

/// <summary>
/// Platform-neutral formatting rules shared by live dashboard rendering and editor preview rendering.
/// </summary>
public static class DashboardValueFormatter
{
    public const string GearFormat = "GEAR";
    public const string UnitFormat = "UNIT";
    public const string ClockFormat = "CLOCK";
    public const string ShortClockFormat = "CLOCKFF";
    public const string LapTimeFormat = "LAPTIME";

    private const string PercentUnit = "%";
    private const double PercentScale = 100d;
    private const string LapTimePlaceholder = "--:--.---";
    private const string ClockPlaceholder = "--:--";
    private const string NeutralGear = "N";

    /// <summary>
    /// No placeholder exists for "CLOCKFF", so that code returns false here even though
    /// TryFormatDuration accepts it.
    /// </summary>
    public static bool TryFormatUnavailable(string? formatString, out string? result)
    {
        result = formatString switch
        {
            GearFormat => NeutralGear,
            ClockFormat => ClockPlaceholder,
            LapTimeFormat => LapTimePlaceholder,
            _ => null,
        };

        return result is not null;
    }

    public static bool TryFormatDuration(
        double totalSeconds,
        string? formatString,
        out string? result)
    {
        // Codes are compared ordinally, so "clock" in lower case is not recognised.
        if (string.Equals(formatString, ClockFormat, StringComparison.Ordinal))
        {
            result = FormatClock(totalSeconds);
            return true;
        }

        if (string.Equals(formatString, ShortClockFormat, StringComparison.Ordinal))
        {
            result = FormatShortClock(totalSeconds);
            return true;
        }

        if (string.Equals(formatString, LapTimeFormat, StringComparison.Ordinal))
        {
            result = FormatLapTime(totalSeconds);
            return true;
        }

        result = null;
        return false;
    }

    public static string FormatClock(double totalSeconds)
    {
        // The sign is dropped, so -75 s shows as "01:15". From one hour up, 3725 s gives
        // "01:02:05"; below that, minutes come from TotalMinutes.
        var time = TimeSpan.FromSeconds(Math.Abs(totalSeconds));
        return time.TotalHours >= 1.0
            ? $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{(int)time.TotalMinutes:00}:{time.Seconds:00}";
    }

    public static string FormatShortClock(double totalSeconds)
    {
        var time = TimeSpan.FromSeconds(Math.Abs(totalSeconds));
        // Below an hour this shows hundredths with unpadded minutes, so 75.5 s gives "1:15.50";
        // from an hour up the fraction is dropped and hours are not padded.
        return time.TotalHours >= 1.0
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}.{time.Milliseconds / 10:00}";
    }

    public static string FormatLapTime(double totalSeconds)
    {
        // Zero or negative times give the placeholder, whereas the clock formats take the absolute
        // value.
        if (totalSeconds <= 0.0)
            return LapTimePlaceholder;

        // Rounding to whole milliseconds before splitting keeps the parts consistent: 83.4567 s
        // becomes 83457 ms, giving "01:23.457". Minutes are not capped, so 3600 s gives
        // "60:00.000".
        var milliseconds = (long)Math.Round(totalSeconds * 1000.0);
        var minutes = milliseconds / 60_000L;
        var seconds = (milliseconds / 1_000L) % 60L;
        var ms = milliseconds % 1_000L;
        return $"{minutes:00}:{seconds:00}.{ms:000}";
    }

    public static string FormatGear(double gear)
    {
        // 0.6 rounds to 1 and -1 shows "R"; other negatives print as numbers, so -2 gives "-2".
        var roundedGear = (int)Math.Round(gear);
        return roundedGear switch
        {
            -1 => "R",
            0 => NeutralGear,
            _ => roundedGear.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static bool TryFormatCustom(
        double value,
        string? formatString,
        out string? result)
    {
        // A null or empty code means no custom format, and the caller falls back to its own
        // formatting.
        if (string.IsNullOrEmpty(formatString))
        {
            result = null;
            return false;
        }

        if (string.Equals(formatString, GearFormat, StringComparison.Ordinal))
        {
            result = FormatGear(value);
            return true;
        }

        // "SF" followed by digits, such as "SF2", selects truncation for large values; at least
        // one character must follow the prefix.
        if (formatString.StartsWith("SF", StringComparison.Ordinal)
            && formatString.Length >= 3
            && int.TryParse(formatString.AsSpan(2), out var floorMaxDecimals))
        {
            result = FormatSmartFloor((float)value, floorMaxDecimals);
            return true;
        }

        if (formatString.StartsWith('S')
            && formatString.Length >= 2
            && int.TryParse(formatString.AsSpan(1), out var maxDecimals))
        {
            result = FormatSmart((float)value, maxDecimals);
            return true;
        }

        // The "p" code with digits, such as "p1", multiplies by 100 without a percent sign, so
        // 0.456 gives "45.6".
        if (TryParsePercentDecimals(formatString, out var percentDecimals))
        {
            result = FormatPercentNoSymbol((float)value, percentDecimals);
            return true;
        }

        if (TryParseAutoPercentDecimals(formatString, out var autoPercentDecimals))
        {
            result = FormatAutoPercent((float)value, autoPercentDecimals);
            return true;
        }

        result = null;
        return false;
    }

    public static double ScaleForFormat(
        double storedValue,
        double displayScale,
        string? unit,
        string? formatString)
    {
        // When the unit is "%" and a percent code is used, the stored value is divided by 100:
        // stored 45, scale 1, "p1" gives 0.45 and then "45.0". A "p" code without that unit
        // returns the value unscaled, and every other code is multiplied by displayScale.
        var percentLegacyOptIn = TryParsePercentDecimals(formatString, out _);
        var autoPercentLegacyOptIn = TryParseAutoPercentDecimals(formatString, out _);

        if (string.Equals(unit, PercentUnit, StringComparison.Ordinal)
            && (percentLegacyOptIn || autoPercentLegacyOptIn))
        {
            return storedValue * (displayScale / PercentScale);
        }

        return percentLegacyOptIn ? storedValue : storedValue * displayScale;
    }

    public static string FormatSmart(float value, int maxDecimals)
    {
        // Values of magnitude 10 or more show no decimals and are rounded, so 12.6 gives "13".
        // Below 10, maxDecimals applies, and zero or a negative count gives "0".
        if (Math.Abs(value) >= 10)
            return value.ToString("0", CultureInfo.InvariantCulture);

        var format = maxDecimals switch
        {
            1 => "0.0",
            2 => "0.00",
            3 => "0.000",
            _ => maxDecimals > 0 ? "0." + new string('0', maxDecimals) : "0",
        };

        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    public static string FormatSmartFloor(float value, int maxDecimals)
    {
        // Truncation instead of rounding here: 12.6 gives "12" and -12.6 gives "-12".
        if (Math.Abs(value) >= 10)
            return Math.Truncate(value).ToString("0", CultureInfo.InvariantCulture);
        return FormatSmart(value, maxDecimals);
    }

    public static string FormatAutoPercent(float value, int decimals)
    {
        var magnitude = Math.Abs(value);
        float percentValue;

        // Magnitudes up to 1.01 are treated as fractions (0.5 becomes 50) and up to 101 as
        // percentages already. Larger values are divided by powers of ten until they fit: 850
        // becomes 85, and 1234 becomes 12.34.
        if (magnitude <= 1.01f)
        {
            percentValue = value * 100f;
        }
        else if (magnitude <= 101f)
        {
            percentValue = value;
        }
        else
        {
            var magnitudeForScale = 1f;
            var candidate = magnitude;
            while (candidate > 101f)
            {
                candidate /= 10f;
                magnitudeForScale *= 10f;
            }

            percentValue = value / magnitudeForScale;
        }

        var format = decimals switch
        {
            0 => "0",
            1 => "0.0",
            2 => "0.00",
            _ => decimals > 0 ? "0." + new string('0', decimals) : "0",
        };

        return percentValue.ToString(format, CultureInfo.InvariantCulture);
    }

    public static string FormatPercentNoSymbol(float value, int decimals)
    {
        var percent = value * 100f;

        var format = decimals switch
        {
            0 => "0",
            1 => "0.0",
            2 => "0.00",
            3 => "0.000",
            _ => decimals > 0 ? "0." + new string('0', decimals) : "0",
        };

        return percent.ToString(format, CultureInfo.InvariantCulture);
    }

    private static bool TryParseAutoPercentDecimals(string? formatString, out int decimals)
    {
        decimals = 0;
        // "N%" needs at least one digit after it, such as "N%1"; a negative count formats with no
        // decimals.
        return formatString is not null
            && formatString.Length >= 3
            && formatString.StartsWith("N%", StringComparison.Ordinal)
            && int.TryParse(formatString.AsSpan(2), out decimals);
    }

    private static bool TryParsePercentDecimals(string? formatString, out int decimals)
    {
        decimals = 0;
        // Only a lower-case 'p' is matched.
        return formatString is not null
            && formatString.Length >= 2
            && formatString[0] == 'p'
            && int.TryParse(formatString.AsSpan(1), out decimals);
    }
}
