namespace SimOs.Core.Diagnostics;

/// <summary>
/// Reads the Windows Application event log for the crash-class events naming a process that
/// were recorded since a moment. An unreadable log yields no records.
/// </summary>
public interface ICrashEventLogReader
{
    /// <summary>
    /// Since is compared with each entry's time after that time is converted to UTC; processName
    /// must not be null, empty or whitespace.
    /// </summary>
    IReadOnlyList<CrashEventRecord> ReadSince(DateTimeOffset since, string processName);
}
