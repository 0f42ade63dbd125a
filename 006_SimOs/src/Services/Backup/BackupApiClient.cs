using System.Collections.Concurrent;
using System.Net.Http.Headers;

namespace SimOs.Services.Backup;

/// <summary>
/// What kind of thing a backed-up document is, which is also how it is found on disk.
/// </summary>
public enum BackupDocumentKind
{
    /// <summary>A LED profile or saved ruleset.</summary>
    LedProfile,

    /// <summary>An idle screen dashboard.</summary>
    Dashboard,

    /// <summary>The app's own settings, restored a section at a time rather than replaced.</summary>
    Settings,
}

/// <summary>How one backed-up document came out of a run.</summary>
public enum BackupItemStatus
{
    /// <summary>The document was written, or there was nothing new to write.</summary>
    BackedUp,

    /// <summary>The document had changed on the account's side too, so its copy was backed up alongside as a second document.</summary>
    BackedUpAsCopy,

    /// <summary>The file on disk had not changed since the last run.</summary>
    Unchanged,

    /// <summary>This document could not be backed up; the rest of the run went ahead.</summary>
    Failed,
}

/// <summary>The reason one request did not produce an answer.</summary>
public enum BackupError
{
    /// <summary>No stored or restored account credentials.</summary>
    SignedOut,

    /// <summary>A write raced another one and would have silently undone it.</summary>
    PreconditionFailed,

    /// <summary>There is no room left for what this run wanted to keep.</summary>
    QuotaExceeded,

    /// <summary>Deleted, and the delete wins until an explicit restore.</summary>
    Tombstoned,

    /// <summary>In the deleted-items area but its copy is still in history, so it restores rather than resolving.</summary>
    Trashed,

    /// <summary>The file is over the size rule; whatever sent it is the thing that is wrong.</summary>
    TooLarge,

    /// <summary>The account is held back from sharing.</summary>
    Held,

    /// <summary>The account is suspended.</summary>
    Suspended,

    /// <summary>The service is asking us to slow down.</summary>
    TooManyRequests,

    /// <summary>The service wants someone back at the computer before it backs anything up,
    /// because of unusual activity on the account.</summary>
    PasskeyRequired,

    /// <summary>The service is down or not reachable; whatever did not go through is in the next run.</summary>
    Unavailable,

    /// <summary>The service refused the request as it was made; retrying the same thing will not help.</summary>
    InvalidRequest,

    /// <summary>The path is not somewhere we may write to.</summary>
    NotFound,

    /// <summary>Anything not listed above.</summary>
    Failed,
}

/// <summary>How far a run got.</summary>
public enum BackupRunStatus
{
    /// <summary>Every document in this run's queue was handled, including any that each came back as a second copy.</summary>
    Completed,

    /// <summary>The service is over its limit, so the run stopped as soon as it found out.</summary>
    SafeMode,

    /// <summary>No account, or the session could not be continued.</summary>
    SignedOut,

    /// <summary>A run was already in progress, so this one did nothing.</summary>
    AlreadyRunning,

    /// <summary>The service wants someone back at the computer before it backs anything up,
    /// because of unusual activity on the account.</summary>
    Suspended,
}

/// <summary>Which of the account's limits the service said it had reached.</summary>
public enum BackupQuotaLimit
{
    /// <summary>The service did not say which limit was reached.</summary>
    Unknown,

    /// <summary>How many documents the account may hold by itself; finishing it is not enough, because each one keeps history.</summary>
    Documents,

    /// <summary>The total now backed-up size across every document this account keeps.</summary>
    CurrentBytes,

    /// <summary>The total size of past versions, across every document this account keeps.</summary>
    HistoryBytes,

    /// <summary>How much of the account's stored history may go to deleted items.</summary>
    Trash,
}

/// <summary>
/// The backup calls a run and restore need, under an already-signed-in account.
/// </summary>
public interface IBackupApiClient
{
    /// <summary>One page of what is currently held, in a stable newest-first order from the cursor given.</summary>
    Task<BackupResponse<BackupDocumentPage>> ListDocumentsAsync(
        string? cursor,
        CancellationToken cancellationToken);

    /// <summary>Creates or replaces one document; asks the service for a second instead if the file has changed there too.</summary>
    Task<BackupResponse<BackupWriteResult>> PutDocumentAsync(BackupUpload upload, CancellationToken cancellationToken);

    /// <summary>Everything held for one document, newest first.</summary>
    Task<BackupResponse<IReadOnlyList<BackupRevision>>> ListRevisionsAsync(
        Guid documentId,
        CancellationToken cancellationToken);

    /// <summary>The content of one revision.</summary>
    Task<BackupResponse<BackupRevisionContent>> GetRevisionAsync(
        Guid documentId,
        Guid revisionId,
        CancellationToken cancellationToken);

    /// <summary>Moves a document's current version to deleted items, where it waits until purged or restored.</summary>
    Task<BackupResponse> TrashDocumentAsync(Guid documentId, Guid headRevisionId, CancellationToken cancellationToken);

    /// <summary>Restores a document from deleted items to its live place, so backup and restore treat it as present again.</summary>
    Task<BackupResponse> RestoreFromTrashAsync(Guid documentId, CancellationToken cancellationToken);

    /// <summary>Where the account stands against its limits.</summary>
    Task<BackupResponse<BackupUsage>> GetUsageAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Backs the local editable documents up to the account.
/// </summary>
public interface IBackupRunner
{
    /// <summary>
    /// Works through every document this SimOS has, one after another, and hands back one outcome
    /// per document plus where the run stopped.
    /// </summary>
    Task<BackupRunSummary> BackUpNowAsync(CancellationToken cancellationToken);
}
