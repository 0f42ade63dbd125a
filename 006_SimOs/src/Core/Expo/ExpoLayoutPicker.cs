using SimOs.Core.Dashboard.Models;
using SimOs.Core.Logging;

namespace SimOs.Core.Expo;

/// <summary>
/// Decides which layout reaches the hardware next.
///
/// Pure, on purpose: the picker touches no disk and no device, which is what
/// lets it be constructed in a test with a random source of known seed.
///
/// Random rather than sequenced, across the resolved pool.
///
/// Reconciled against the layouts that exist rather than trusted blindly:
/// a name typed wrong, or a layout that was deleted after the file was
/// written, is *dropped* rather than failing — and when nothing resolves, the
/// library is offered as it stands.
/// </summary>
public sealed class ExpoLayoutPicker
{
    private readonly List<DashboardLayout> _pool;
    private readonly Random _random;

    public ExpoLayoutPicker(
        ExpoConfig config,
        IReadOnlyList<DashboardLayout> availableLayouts,
        ILoggerAdapter<ExpoLayoutPicker> logger,
        Random? random = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(availableLayouts);
        ArgumentNullException.ThrowIfNull(logger);

        // Random.Shared by default; tests pass a seeded Random for repeatable picks.
        _random = random ?? Random.Shared;
        _pool = Resolve(config.Layouts, availableLayouts, logger);
    }

    /// <summary>
    /// The layouts this picker cycles through, resolved against what exists.
    /// </summary>
    public IReadOnlyList<DashboardLayout> Pool => _pool;

    /// <summary>
    /// The next layout to show, random across the pool.
    ///
    /// <paramref name="exclude"/> is the layout already on the wheel (by
    /// <see cref="DashboardLayout.Id"/>), so a rotation does not land on the
    /// layout that is already there. A one-layout pool always returns its
    /// single layout.
    /// </summary>
    public DashboardLayout Pick(string? exclude)
    {
        // Returned even when it equals exclude, so a single layout never has an empty candidate
        // list.
        if (_pool.Count == 1)
            return _pool[0];

        // Exclusion matches Id only, ordinally, even though Resolve also accepts names.
        List<DashboardLayout> candidates = exclude is not null
            ? _pool.FindAll(l => !string.Equals(l.Id, exclude, StringComparison.Ordinal))
            : _pool;

        // An empty pool, from an empty library, makes Next(0) return 0 and the index throw.
        return candidates[_random.Next(candidates.Count)];
    }

    private static List<DashboardLayout> Resolve(
        IReadOnlyList<string> names,
        IReadOnlyList<DashboardLayout> availableLayouts,
        ILoggerAdapter<ExpoLayoutPicker> logger)
    {
        // An empty list means the whole library, mirroring the writer leaving it out.
        if (names.Count == 0)
            return availableLayouts.ToList();

        List<DashboardLayout> resolved = [];

        foreach (string name in names)
        {
            // Matched on the id or the name, because either can be what a
            // person typed.
            DashboardLayout? match = availableLayouts.FirstOrDefault(l =>
                string.Equals(l.Id, name, StringComparison.Ordinal)
                || string.Equals(l.Name, name, StringComparison.Ordinal));

            if (match is null)
            {
                logger.LogWarning(
                    "Expo layout {LayoutName} not found; dropped from rotation",
                    name);
                continue;
            }

            // Dedupe by Id, so one layout listed by both id and name enters the pool once and is
            // not favoured.
            if (!resolved.Any(l => string.Equals(l.Id, match.Id, StringComparison.Ordinal)))
                resolved.Add(match);
        }

        // Every name unresolved: fall back to the whole library rather than an empty rotation.
        if (resolved.Count == 0)
            return availableLayouts.ToList();

        return resolved;
    }
}
