namespace SimOs.Services.Backup;

public sealed record BackupRunSummary(BackupRunStatus Status, IReadOnlyList<BackupItemResult> Items)
{
    /// <summary>
    /// AlreadyPresent counts as backed up because the server already holds that copy.
    /// </summary>
    public int BackedUp => Items.Count(item =>
        item.Status is BackupItemStatus.Uploaded or BackupItemStatus.AlreadyPresent);

    public int Unchanged => Items.Count(item => item.Status == BackupItemStatus.Unchanged);

    public int Failed => Items.Count(item => item.Status == BackupItemStatus.Failed);
}
