using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Reads crash-class events that name a given process from the Windows Application event log.
/// </summary>
public sealed class WindowsCrashEventLogReader : ICrashEventLogReader
{
    /// <summary>The machine-local Application log.</summary>
    private const string ApplicationLogName = "Application";

    /// <summary>Most recent matching events the bundle keeps.</summary>
    private const int MaxEntries = 10;

    /// <summary>Cap on how much of one message is kept.</summary>
    private const int MaxMessageLength = 2000;

    /// <summary>Safety cap on how many log entries are inspected per read, however short their messages.</summary>
    private const int MaxScannedEntries = 5000;

    /// <summary>
    /// Event IDs matched against the low 16 bits of each entry's instance ID, so qualifier bits in
    /// the upper half never block a match.
    /// </summary>
    private static readonly long[] CrashEventIds = [1000, 1001, 1026];

    /// <summary>
    /// Returns at most ten matching events, oldest first, written at or after since; an unreadable
    /// log gives an empty list instead of throwing.
    /// </summary>
    public IReadOnlyList<CrashEventRecord> ReadSince(DateTimeOffset since, string processName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);

        var records = new List<CrashEventRecord>();

        try
        {
            using var log = new EventLog(ApplicationLogName);
            EventLogEntryCollection entries = log.Entries;
            var scanned = 0;

            // The log is chronological, so walking backwards meets the window's edge after a few
            // entries on an ordinary machine; the scan cap only matters on a busy one.
            for (var index = entries.Count - 1; index >= 0; index--)
            {
                // The entry that breaks here still counts toward the scan cap, so at most 5000
                // entries are read even when none match.
                if (scanned++ >= MaxScannedEntries || records.Count >= MaxEntries)
                {
                    break;
                }

                EventLogEntry entry = entries[index];
                // TimeGenerated is local time, so it is converted to UTC before being compared
                // with since.
                var writtenUtc = (DateTimeOffset)entry.TimeGenerated.ToUniversalTime();
                if (writtenUtc < since)
                {
                    // Walking backwards, the first entry older than since means everything before
                    // it is older too, so the scan ends.
                    break;
                }

                var eventId = entry.InstanceId & 0xFFFF;
                if (Array.IndexOf(CrashEventIds, eventId) < 0)
                {
                    continue;
                }

                var message = entry.Message ?? string.Empty;

                // Only the events naming this process are kept here.
                if (!message.Contains(processName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                records.Add(new CrashEventRecord(writtenUtc, entry.Source, eventId, Flatten(message)));
            }
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException))
        {
            // No event log or no access: no records.
            return [];
        }

        // Records were collected newest first; reversing returns them oldest first.
        records.Reverse();
        return records;
    }

    private static string Flatten(string message)
    {
        // Runs of whitespace, line breaks included, become one space so each message fits on one
        // line. The one-second timeout ends the replace with an exception, which the catch above
        // does not cover.
        string collapsed = Regex.Replace(message, @"\s+", " ", RegexOptions.None, TimeSpan.FromSeconds(1)).Trim();
        return collapsed.Length <= MaxMessageLength ? collapsed : collapsed[..MaxMessageLength];
    }
}
