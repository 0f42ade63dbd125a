namespace SimOs.Core.Dashboard.Flags;

using SimOs.Models;

/// <summary>
/// The full, mutable presentation slot for flags, shared across resolve calls: which flag is
/// currently on screen and since when, plus the <see cref="FlagAppearances"/> ledger.
///
/// <see cref="FlagVisualCatalogTelemetry.ResolveActive"/> is stateless; this presenter uses the
/// appearance times so that a state flag is shown only for its display window after it appears,
/// after which lower-priority active flags take over.
/// </summary>
public sealed class FlagPresence
{
    /// <summary>How long a state flag is presented after it appears before lower-priority flags take over.</summary>
    public static readonly TimeSpan DefaultStateFlagDisplay = TimeSpan.FromSeconds(5.0);

    private readonly FlagAppearances _appearances;

    /// <summary>A presenter with its own fresh appearance ledger.</summary>
    public FlagPresence() : this(new FlagAppearances()) { }

    /// <summary>Takes ownership of the supplied ledger.</summary>
    public FlagPresence(FlagAppearances appearances)
    {
        ArgumentNullException.ThrowIfNull(appearances);
        _appearances = appearances;
    }

    /// <summary>The flag on screen after the last <see cref="Resolve"/> call.</summary>
    public FlagType Presented { get; private set; } = FlagType.None;

    /// <summary>When the current <see cref="Presented"/> presentation began.</summary>
    public DateTimeOffset PresentedSince { get; private set; }

    /// <summary>
    /// Resolves the flag to present at <paramref name="now"/> and commits the presentation.
    /// Observes the frame first, then walks the priority order skipping flags that have no
    /// display color and state flags whose display window since their appearance has elapsed.
    /// </summary>
    public FlagType Resolve(
        TelemetryData telemetry, DateTimeOffset now,
        Func<FlagType, TimeSpan?>? stateFlagDisplay = null, Func<FlagType, bool>? hasColor = null)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        // Observing first means an appearance recorded this frame is visible to the priority walk
        // below.
        _appearances.Observe(telemetry, now);
        var result = FlagType.None;
        foreach (var type in FlagVisualCatalog.PriorityOrder)
        {
            if (!FlagVisualCatalogTelemetry.IsActive(type, telemetry)) continue;
            // An active flag always has a ledger entry after Observe, so the fallback to now only
            // guards against an absent entry.
            var appeared = _appearances.TryGetAppearedAt(type, out var since) ? since : now;
            // Once a result is chosen the remaining flags are skipped without further checks.
            if (result != FlagType.None) continue;
            if (hasColor != null && !hasColor(type)) continue;
            // For example, a state flag that appeared at t=0 with the default five-second window
            // is shown until t=5 and skipped from then on, letting the next active flag win.
            if (FlagVisualCatalog.Get(type).PersistsAsState
                && now - appeared >= (stateFlagDisplay?.Invoke(type) ?? DefaultStateFlagDisplay))
            {
                continue;
            }
            result = type;
        }
        // PresentedSince changes only when the presented flag changes, so repeated frames of the
        // same flag keep the earlier start time.
        if (result != Presented)
        {
            Presented = result;
            PresentedSince = now;
        }
        return result;
    }

    /// <summary>An independent copy carrying both slot fields and the ledger, for deciding a
    /// candidate without mutating committed state.</summary>
    public FlagPresence Clone() => Clone(_appearances.Clone());

    /// <summary>As <see cref="Clone()"/>, but committing onto a candidate ledger (e.g. one that
    /// has already observed the candidate frame).</summary>
    public FlagPresence Clone(FlagAppearances appearances) =>
        new(appearances) { Presented = Presented, PresentedSince = PresentedSince };
}

/// <summary>
/// Resolves the single highest-priority active flag from raw telemetry. The priority ORDER is
/// the catalog's.
///
/// STATELESS resolution only: this returns whatever is active right now and has no memory of
/// the previous presentation. The dashboard render path uses <see cref="FlagPresence"/> instead.
/// </summary>
public static class FlagVisualCatalogTelemetry
{
    /// <summary>First active flag in the catalog priority order, or <see cref="FlagType.None"/>.</summary>
    public static FlagType ResolveActive(TelemetryData telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        foreach (var type in FlagVisualCatalog.PriorityOrder)
        {
            if (IsActive(type, telemetry))
            {
                return type;
            }
        }

        return FlagType.None;
    }

    /// <summary>
    /// True when this flag type's own raw telemetry evidence is present (other types → false).
    /// </summary>
    public static bool IsActive(FlagType type, TelemetryData telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        return type switch
        {
            FlagType.Green        => telemetry.FlagGreen,
            FlagType.Yellow       => telemetry.FlagYellow,
            FlagType.Blue         => telemetry.FlagBlue,
            FlagType.White        => telemetry.FlagWhite,
            FlagType.Black        => telemetry.FlagBlack,
            FlagType.Disqualification => telemetry.FlagDisqualification,
            FlagType.Red          => telemetry.FlagRed,
            FlagType.Orange       => telemetry.FlagOrange,
            FlagType.Checkered    => telemetry.FlagCheckered,
            FlagType.Debris       => telemetry.FlagDebris,
            FlagType.Furled       => telemetry.FlagFurled,
            _ => false,
        };
    }
}
