namespace SimOs.Core.Diagnostics;

/// <summary>
/// The retention windows and disk and bundle caps for diagnostic data: crash dumps and rotated logs.
/// </summary>
public static class DiagnosticRetentionPolicy
{
    /// <summary>
    /// The age a crash dump may reach on disk. Older crash dumps are deleted outright.
    /// </summary>
    public static readonly TimeSpan CrashDumpDiskWindow = TimeSpan.FromDays(14);

    /// <summary>
    /// The crash dumps inside the disk window kept on disk, counted from the newest.
    /// </summary>
    public const int CrashDumpDiskCount = 5;

    /// <summary>
    /// The crash dumps a bundle gathers, counted from the newest. The rest are omitted.
    /// </summary>
    public const int CrashDumpBundleCount = 1;

    /// <summary>
    /// Per-crash-dump bundle cap (64 MB). A crash dump above it is omitted.
    /// </summary>
    public const long CrashDumpBundleSizeLimitBytes = 64L * 1024 * 1024;

    public const string CrashDumpSearchPattern = "crash-*.dmp";

    /// <summary>
    /// The age window for rotated log files in a bundle, 7 days by write time.
    /// Rotations outside it are omitted.
    /// </summary>
    public static readonly TimeSpan ArchivedLogBundleWindow = TimeSpan.FromDays(7);

    /// <summary>The rotated-log payload a bundle adds before omitting the rest (20 MB).</summary>
    public const long ArchivedLogBundleBudgetBytes = 20L * 1024 * 1024;

    /// <summary>
    /// The age window for SimHub's log files in a bundle, 7 days by write time, as for rotated logs.
    /// </summary>
    public static readonly TimeSpan SimHubLogBundleWindow = TimeSpan.FromDays(7);

    /// <summary>The SimHub log payload a bundle adds before omitting the rest (20 MB).</summary>
    public const long SimHubLogBundleBudgetBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Crash dumps beyond the disk window or count, to be deleted. Entries with equal write
    /// times fall back to file path for a stable tie order.
    /// </summary>
    public static IReadOnlyList<DiagnosticFileEntry> SelectCrashDumpsToDelete(
        IEnumerable<DiagnosticFileEntry> dumps,
        DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(dumps);

        // With a 14-day window and utcNow at noon on the 20th, the cutoff is noon on the 6th; a
        // dump written exactly at the cutoff still counts as inside.
        var cutoff = utcNow - CrashDumpDiskWindow;
        var ordered = OrderNewestFirst(dumps);

        // Every dump older than the cutoff goes, and so does every one past the newest five
        // inside it.
        var aged = ordered.Where(dump => dump.WrittenUtc < cutoff).ToList();
        // Skip uses the newest-first order, so the five newest dumps inside the window stay and
        // each older one is returned.
        var beyondCount = ordered.Where(dump => dump.WrittenUtc >= cutoff).Skip(CrashDumpDiskCount).ToList();

        // Aged dumps come first in the result, then the ones past the count, each group newest
        // first.
        return [.. aged, .. beyondCount];
    }

    /// <summary>
    /// Split crash dumps into the bundle's newest one whose size fits the cap, and everything
    /// else, newest first.
    /// </summary>
    public static DiagnosticSelection SelectCrashDumpsForBundle(IEnumerable<DiagnosticFileEntry> dumps)
    {
        ArgumentNullException.ThrowIfNull(dumps);

        var ordered = OrderNewestFirst(dumps);
        var included = new List<DiagnosticFileEntry>();
        var omitted = new List<DiagnosticFileEntry>();

        foreach (DiagnosticFileEntry dump in ordered)
        {
            // A dump over 64 MB is passed over, so the next newest dump that fits can still take
            // the single bundle slot.
            if (included.Count < CrashDumpBundleCount && dump.SizeBytes <= CrashDumpBundleSizeLimitBytes)
            {
                included.Add(dump);
                continue;
            }

            omitted.Add(dump);
        }

        return new DiagnosticSelection(included, omitted);
    }

    /// <summary>
    /// Rotated logs, newest first, within the archive window and 20 MB budget.
    /// Everything outside goes on the omission list in the same newest-first order.
    /// </summary>
    public static DiagnosticSelection SelectArchivedLogsForBundle(
        IEnumerable<DiagnosticFileEntry> rotations,
        DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(rotations);

        return SelectNewestWithinBudget(rotations, utcNow - ArchivedLogBundleWindow, ArchivedLogBundleBudgetBytes);
    }

    /// <summary>
    /// SimHub's own log files, newest first, within the SimHub window and budget.
    /// Everything outside goes on the omission list in the same newest-first order.
    /// </summary>
    public static DiagnosticSelection SelectSimHubLogsForBundle(
        IEnumerable<DiagnosticFileEntry> logs,
        DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(logs);

        return SelectNewestWithinBudget(logs, utcNow - SimHubLogBundleWindow, SimHubLogBundleBudgetBytes);
    }

    private static DiagnosticSelection SelectNewestWithinBudget(
        IEnumerable<DiagnosticFileEntry> entries,
        DateTimeOffset threshold,
        long budgetBytes)
    {
        var ordered = OrderNewestFirst(entries);
        var included = new List<DiagnosticFileEntry>();
        var omitted = new List<DiagnosticFileEntry>();
        long consumed = 0;

        foreach (DiagnosticFileEntry entry in ordered)
        {
            // Once a file misses the budget, later smaller ones may still fit. With 15 MB
            // used of 20 MB, an 8 MB file is omitted but a 4 MB one after it is included.
            if (entry.WrittenUtc < threshold || consumed + entry.SizeBytes > budgetBytes)
            {
                omitted.Add(entry);
                continue;
            }

            consumed += entry.SizeBytes;
            included.Add(entry);
        }

        return new DiagnosticSelection(included, omitted);
    }

    /// <summary>
    /// Equal write times are ordered by path, ignoring case, so repeated calls split ties the same
    /// way.
    /// </summary>
    private static List<DiagnosticFileEntry> OrderNewestFirst(IEnumerable<DiagnosticFileEntry> entries)
    {
        return entries
            .OrderByDescending(entry => entry.WrittenUtc)
            .ThenBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// A diagnostic file by path, last write time and size.
/// </summary>
public sealed record DiagnosticFileEntry(string Path, DateTimeOffset WrittenUtc, long SizeBytes);

/// <summary>
/// The result of sorting diagnostic files against the retention and bundle caps: what is
/// included and what is omitted.
/// </summary>
public sealed record DiagnosticSelection(
    IReadOnlyList<DiagnosticFileEntry> Included,
    IReadOnlyList<DiagnosticFileEntry> Omitted);
