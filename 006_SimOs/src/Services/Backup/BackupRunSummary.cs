namespace SimOs.Services.Backup;

public sealed record BackupRunSummary(BackupRunStatus Status, IReadOnlyList<BackupItemResult> Items)
{
    /// <summary>
    /// A document backed up as a copy counts as backed up too.
    /// </summary>
    public int BackedUp => Items.Count(item =>
        item.Status is BackupItemStatus.BackedUp or BackupItemStatus.BackedUpAsCopy);

    public int Unchanged => Items.Count(item => item.Status == BackupItemStatus.Unchanged);

    public int Failed => Items.Count(item => item.Status == BackupItemStatus.Failed);
}
