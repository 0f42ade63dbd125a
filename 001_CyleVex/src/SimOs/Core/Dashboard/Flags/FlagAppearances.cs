namespace SimOs.Core.Dashboard.Flags;

using SimOs.Models;

/// <summary>
/// Records when each flag color became active and whether it is currently missing, in mutable
/// state that the caller shares across calls.
///
/// <see cref="FlagVisualCatalogTelemetry.ResolveActive"/> is stateless; this ledger answers WHEN
/// each flag appeared in its current run. A color missing for longer than
/// <see cref="ReappearDebounce"/> starts a new appearance when it returns.
/// </summary>
public sealed class FlagAppearances
{
    /// <summary>How long a color may be missing before its appearance time resets.</summary>
    public static readonly TimeSpan ReappearDebounce = TimeSpan.FromSeconds(10.0);

    private readonly Dictionary<FlagType, Appearance> _appearances = new();

    /// <summary>Records appearance for active colors; starts the reset clock for missing ones.</summary>
    public void Observe(TelemetryData telemetry, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        // Counted over all types first, because the removal decision for a missing color depends
        // on whether any other color is active this frame.
        var activeCount = 0;
        foreach (var type in FlagVisualCatalog.PriorityOrder)
        {
            if (FlagVisualCatalogTelemetry.IsActive(type, telemetry)) activeCount++;
        }
        foreach (var type in FlagVisualCatalog.PriorityOrder)
        {
            var active = FlagVisualCatalogTelemetry.IsActive(type, telemetry);
            var had = _appearances.TryGetValue(type, out var previous);
            // LastSeenAt is refreshed only while active, so this measures the gap since the color
            // was last seen.
            var restart = had && now - previous.LastSeenAt > ReappearDebounce;
            if (active)
            {
                // A previously missing color keeps its appearance time only if its return
                // is inside the debounce window; an overlong gap makes it a new flag.
                var sameRun = had && (!previous.Missing || !restart);
                _appearances[type] = new Appearance(sameRun ? previous.AppearedAt : now, now, Missing: false);
            }
            else if (had)
            {
                // A missing record survives only while no flag at all is active; once ten seconds
                // pass, or any other flag is active, it is dropped.
                if (restart || activeCount > 0)
                {
                    // Gone past the debounce, or another flag is active: this is an
                    // interruption, and the flag's next appearance is recorded fresh.
                    _appearances.Remove(type);
                }
                else
                {
                    _appearances[type] = previous with { Missing = true };
                }
            }
        }
    }

    /// <summary>The time a color was first seen in the current continuous run.</summary>
    public bool TryGetAppearedAt(FlagType type, out DateTimeOffset appearedAt)
    {
        var found = _appearances.TryGetValue(type, out var appearance);
        // When not found, the out value is the default timestamp and must not be used.
        appearedAt = appearance.AppearedAt;
        return found;
    }

    /// <summary>An independent copy, so a candidate decision can be taken without mutating
    /// the shared committed state.</summary>
    public FlagAppearances Clone()
    {
        var copy = new FlagAppearances();
        // Appearance is a value type, so the copy shares no state with this ledger.
        foreach (var pair in _appearances) copy._appearances.Add(pair.Key, pair.Value);
        return copy;
    }

    private readonly record struct Appearance(DateTimeOffset AppearedAt, DateTimeOffset LastSeenAt, bool Missing);
}
