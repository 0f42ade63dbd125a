/*
 * Groups exceptions by a signature made of the type name, the message and the first three
 * stack-trace lines. The first sighting of a signature is reported as first, and later sightings
 * are only counted. Observe and Drain share one lock over the per-signature entries. Observe
 * issues a summary of the pending count once the summary interval has passed since the last
 * report. Drain flushes all pending counts on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimOs.Core.CrashHandling;

/// <summary>
/// Result of observing one exception at the repeated-exception gate.
/// </summary>
public readonly record struct RepeatedExceptionOutcome(
    bool IsFirst,
    RepeatedExceptionSummary? Summary,
    bool StormLimitReached);

/// <summary>
/// Counts exceptions by signature so that repeats can be summarised instead of reported one by one.
/// </summary>
public sealed class RepeatedExceptionGate
{
    /// <summary>
    /// Throws from the same site with deeper frames that differ share a signature, while different
    /// messages split it.
    /// </summary>
    private const int SignatureFrameCount = 3;

    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _summaryInterval;
    private readonly int _stormLimit;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new();

    /// <summary>
    /// Neither the interval nor the limit is validated; a zero interval makes every repeat produce
    /// a summary of 1.
    /// </summary>
    public RepeatedExceptionGate(TimeProvider timeProvider, TimeSpan summaryInterval, int stormLimit)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
        _summaryInterval = summaryInterval;
        _stormLimit = stormLimit;
    }

    public RepeatedExceptionOutcome Observe(Exception exception, bool isFatal)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var signature = SignatureOf(exception);
        var now = _timeProvider.GetUtcNow();

        lock (_gate)
        {
            if (!_entries.TryGetValue(signature, out var entry))
            {
                // LastReport starts at the first sighting, so the first summary waits a full
                // interval.
                _entries[signature] = new Entry(now, isFatal);
                return new RepeatedExceptionOutcome(true, null, false);
            }

            // Repeats is never reset; Pending resets whenever a summary is taken.
            entry.Pending++;
            entry.Repeats++;

            RepeatedExceptionSummary? summary = null;
            // With a 10 s interval and a first sighting at 0 s, repeats at 3 s and 7 s give no
            // summary; a repeat at 12 s yields a summary of 3, resets Pending and sets LastReport
            // to 12 s.
            if (now - entry.LastReport >= _summaryInterval)
            {
                summary = new RepeatedExceptionSummary(signature, entry.Pending);
                entry.Pending = 0;
                entry.LastReport = now;
            }

            // IsFatal is fixed by the first sighting. With a limit of 5, the sixth occurrence of a
            // fatal signature sets the flag, and it stays set afterwards.
            return new RepeatedExceptionOutcome(false, summary, entry.IsFatal && entry.Repeats >= _stormLimit);
        }
    }

    /// <summary>
    /// Returns a summary for every signature with unreported repeats and resets their counts.
    /// </summary>
    public IReadOnlyList<RepeatedExceptionSummary> Drain()
    {
        lock (_gate)
        {
            var summaries = new List<RepeatedExceptionSummary>();
            // LastReport is left unchanged and entries are never removed, so the next Observe may
            // summarise at once.
            foreach (var (signature, entry) in _entries)
            {
                if (entry.Pending > 0)
                {
                    summaries.Add(new RepeatedExceptionSummary(signature, entry.Pending));
                    entry.Pending = 0;
                }
            }
            return summaries;
        }
    }

    private static string SignatureOf(Exception exception)
    {
        // An exception that was never thrown has no trace, so it gets an empty frame part;
        // TrimEntries strips the '\r' from "\r\n" line ends.
        var frames = (exception.StackTrace ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(SignatureFrameCount);
        return $"{exception.GetType().FullName}: {exception.Message} | {string.Join(" <- ", frames)}";
    }

    private sealed class Entry
    {
        public Entry(DateTimeOffset lastReport, bool isFatal)
        {
            IsFatal = isFatal;
            LastReport = lastReport;
        }

        public bool IsFatal { get; }

        public DateTimeOffset LastReport { get; set; }

        public int Pending { get; set; }

        public int Repeats { get; set; }
    }
}
