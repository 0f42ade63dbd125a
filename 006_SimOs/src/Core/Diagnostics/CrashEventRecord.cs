using System.Globalization;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// One crash-class entry from the Windows Application event log.
/// </summary>
public sealed record CrashEventRecord(
    DateTimeOffset WrittenUtc,
    string Source,
    long EventId,
    string Message)
{
    /// <summary>
    /// Shows the time in the machine's local zone, while the digits and separators come from the
    /// invariant culture so the line reads the same under any UI culture.
    /// </summary>
    public string Describe()
    {
        IFormatProvider invariant = CultureInfo.InvariantCulture;
        return string.Create(invariant,
            $"{WrittenUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} {Source} event {EventId}: {Message}");
    }
}
