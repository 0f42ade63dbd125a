/*
 * Computes LED frame loss between two polls from diagnostic and health counters, and keeps a
 * rolling record of which recent polls saw loss.
 */
namespace SimOs.Core.Diagnostics.Devices;

using SimOs.Shared.Devices;

internal sealed class FrameLossHistory
{
    private readonly Queue<bool> _polls = new();

    public IReadOnlyList<bool> Polls => [.. _polls];

    public static long LedLossBetween(
        LedDiagnostics? current,
        LedDiagnostics? previous,
        HealthSnapshot? health,
        HealthSnapshot? healthPrevious)
    {
        long fromDiagnostics = current is not null && previous is not null
            ? Delta(current.Drops, previous.Drops)
            : 0;

        if (health is null || healthPrevious is null)
        {
            return fromDiagnostics;
        }

        // The two drop counts are taken as overlapping, so the larger one is used, and overruns
        // and missed slots are added on. Example: drops 10→14 and 5→8 give 4; adding overrun 2→3
        // and missed slots 0→2 gives 7.
        return Math.Max(fromDiagnostics, Delta(health.Leds.Drop, healthPrevious.Leds.Drop))
               + Delta(health.Leds.Overrun, healthPrevious.Leds.Overrun)
               + Delta(health.Tasks.LedMissedSlots, healthPrevious.Tasks.LedMissedSlots);
    }

    public void Record(bool lost)
    {
        _polls.Enqueue(lost);
        // Keeps only the newest 15 polls.
        while (_polls.Count > 15)
        {
            _polls.Dequeue();
        }
    }

    public void Clear()
    {
        _polls.Clear();
    }

    private static long Delta(long current, long previous)
    {
        // Clamps to zero, so a counter that went down, such as 10 to 3, counts as no loss.
        return Math.Max(0, current - previous);
    }
}
