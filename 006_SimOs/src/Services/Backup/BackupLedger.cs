using System.Collections.ObjectModel;

using SimOs.Core.Logging;

namespace SimOs.Services.Backup;

/// <summary>
/// The ledger of documents this device has already backed up, including the settings document's server identity, so an unchanged document is not uploaded again.
/// </summary>
public sealed record BackupState(IReadOnlyList<BackupItemState> Items, Guid? SettingsDocumentId, BackupLastRun? LastRun)
{
    /// <summary>A ledger with nothing recorded in it, for a machine that has never backed anything up.</summary>
    public static BackupState Empty { get; } = new(Array.Empty<BackupItemState>(), null, null);

    /// <summary>
    /// Returns the item recorded for a kind and local id, if one is.
    /// </summary>
    public BackupItemState? Find(BackupDocumentKind kind, string localId)
        => Items.FirstOrDefault(
            item => item.Kind == kind && string.Equals(item.LocalId, localId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Returns a state that records the given item, replacing any earlier record of the same document.</summary>
    public BackupState WithItem(BackupItemState item)
    {
        // A null item would otherwise fail inside the filter lambda instead of at the call.
        ArgumentNullException.ThrowIfNull(item);

        // Filtering out the earlier record and appending the new one keeps at most one record per
        // kind and local id, matched case-insensitively, and leaves the newest record last.
        // SaveAsync keeps the last records when trimming, so this order decides which records
        // survive the cap.
        return this with
        {
            Items = new ReadOnlyCollection<BackupItemState>(
                Items.Where(existing => existing.Kind != item.Kind
                    || !string.Equals(existing.LocalId, item.LocalId, StringComparison.OrdinalIgnoreCase))
                    .Concat(new[] { item })
                    .ToList())
        };
    }
}

/// <summary>
/// The outcome of the last backup this device ran.
/// </summary>
public sealed record BackupLastRun(DateTimeOffset At, int BackedUp, int Unchanged, int Failed);

/// <summary>
/// One document this device has already backed up, keyed by its kind and its id on this installation.
/// </summary>
public sealed record BackupItemState(
    BackupDocumentKind Kind,
    string LocalId,
    Guid DocumentId,
    Guid RevisionId,
    string DocumentHash,
    string? CopyName = null);
