/*
 * Builds one capture log line: a fixed marker followed by space-separated name=value pairs for the
 * wheel, firmware text, input counts and timestamp. A missing wheel, wheel type or firmware text
 * becomes a placeholder, and the timestamp is converted to UTC and written in round-trip form.
 */
using SimOs.Models;

namespace SimOs.Core.Devices.Logging;

public static  class DeviceCaptureLogFormatter
{
    private const string Marker = "[FwCapture]";
    private const string UnknownPlaceholder = "Unknown";

    /// <summary>
    /// Formats the detection log header using structured name/value pairs.
    /// Example output:
    /// [FwCapture] wheel="Formula V2.5" wheelType=StandardGt firmwareVersion=4109 buttonCount=14 axisCount=5 povCount=1 timestampUtc=2026-05-29T11:43:00.0000000+00:00
    /// </summary>
    public static string Format(
        Wheel? wheel,
        string firmwareVersion,
        int buttonCount,
        int axisCount,
        int povCount,
        DateTimeOffset timestampUtc)
    {
        var wheelName = wheel?.Name ?? UnknownPlaceholder;
        var wheelType = wheel?.WheelType?.ToString() ?? UnknownPlaceholder;
        // Null, empty and whitespace-only firmware text all become lowercase "unknown", unlike the
        // capitalized placeholder used for the wheel fields.
        var fw = string.IsNullOrWhiteSpace(firmwareVersion) ? "unknown" : firmwareVersion;

        return $"{Marker} " +
               $"wheel=\"{wheelName}\" " +
               $"wheelType={wheelType} " +
               $"firmwareVersion={fw} " +
               $"buttonCount={buttonCount} " +
               $"axisCount={axisCount} " +
               $"povCount={povCount} " +
               $"timestampUtc={timestampUtc.UtcDateTime:O}";
    }
}
