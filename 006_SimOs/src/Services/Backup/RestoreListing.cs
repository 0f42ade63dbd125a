namespace SimOs.Services.Backup;

/// <summary>
/// The documents a restore can pick from, with the state of the listing.
/// </summary>
public sealed record RestoreListing(
RestoreRunStatus Status,
IReadOnlyList<BackupDocument> Documents,
BackupFailure? Failure = null);
