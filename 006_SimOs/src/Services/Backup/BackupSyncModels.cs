namespace SimOs.Services.Backup;

/// <summary>
/// The content of one backup document revision.
/// </summary>
public sealed record BackupRevisionContent(
Guid RevisionId,
BackupDocumentKind Kind,
string DocumentHash,
byte[] Content);

/// <summary>
/// A document to upload.
/// </summary>
public sealed record BackupUpload(
Guid DocumentId,
BackupDocumentKind Kind,
string Name,
string DocumentHash,
string DeviceLabel,
Guid IdempotencyKey,
Guid? BasedOnRevisionId,
byte[] Content);

/// <summary>
/// The result of storing a backup document.
/// </summary>
public sealed record BackupWriteResult(
Guid DocumentId,
Guid RevisionId,
bool Created);

/// <summary>
/// One used amount of the storage and its limit.
/// </summary>
public sealed record BackupUsageAmount(
long Used,
long Limit);

/// <summary>
/// The storage the backups take, by scope.
/// </summary>
public sealed record BackupUsage(
BackupUsageAmount Documents,
BackupUsageAmount CurrentBytes,
BackupUsageAmount HistoryBytes);
