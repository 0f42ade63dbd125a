using System;
using System.Collections.Generic;
using SimOs.Core.Network;

namespace SimOs.Services.Backup;

/// <summary>Carries the error body the service refused a request with.</summary>
/// <remarks>
/// Every field besides <see cref="Error"/> is optional and only populated for the codes that prove
/// it, so callers read the typed fields rather than parsing a message.
/// </remarks>
public sealed record BackupFailure(BackupError Error)
{
    /// <summary>For FEATURE_UNAVAILABLE: the capability the client held that disqualified it.</summary>
    public IxtadorFeature? RefusedFeature { get; init; }

    /// <summary>For the two *_QUOTA_EXCEEDED codes: which limit was breached.</summary>
    public BackupQuotaLimit Limit { get; init; }

    /// <summary>For HEAD_CONFLICT: the revision the server has, so the caller fetches it rather than guessing.</summary>
    public Guid? HeadRevisionId { get; init; }

    /// <summary>For HEAD_CONFLICT: the hash of the document as the server has it.</summary>
    public string? HeadDocumentHash { get; init; }

    /// <summary>For HOLD_ACTIVE: the absolute UTC instant the legal hold ends.</summary>
    public DateTimeOffset? HoldEndsAt { get; init; }

    /// <summary>For DUPLICATE_OPERATION / RATE_LIMITED / TRANSFER_QUOTA_EXCEEDED: how long until a retry can succeed.</summary>
    public TimeSpan? RetryAfter { get; init; }
}

/// <summary>The outcome of one backup call that returns no data.</summary>
public record BackupResponse(BackupFailure? Failure)
{
    /// <summary>
    /// One shared success instance. Sharing is possible because the record's only state is the
    /// init-only Failure, which is null here, so Succeeded is true. It is the non-generic type, so
    /// calls that return a document cannot hand it back and must build a BackupResponse&lt;T&gt;
    /// with a value. Record equality compares Failure, so any other response built with a null
    /// failure equals this one. Test Succeeded rather than comparing references to Ok.
    /// </summary>
    public static BackupResponse Ok { get; } = new(Failure: null);

    /// <summary>True when the call succeeded.</summary>
    public bool Succeeded => Failure is null;
}

/// <summary>The outcome of one backup call that returns a document.</summary>
public sealed record BackupResponse<T>(T? Value, BackupFailure? Failure) : BackupResponse(Failure)
    where T : class;

/// <summary>One backed-up document, as the service reports it.</summary>
public sealed record BackupDocument(
    System.Guid DocumentId,
    BackupDocumentKind Kind,
    string Name,
    string? DeviceLabel,
    System.Guid HeadRevisionId,
    string DocumentHash,
    long Length,
    System.DateTimeOffset UpdatedAt,
    System.DateTimeOffset? TrashedAt);

/// <summary>One page of backed-up documents. <c>NextCursor</c> is null on the final page.</summary>
public sealed record BackupDocumentPage(IReadOnlyList<BackupDocument> Documents, string? NextCursor);

/// <summary>One entry in a document's revision history.</summary>
public sealed record BackupRevision(
    System.Guid RevisionId,
    string DocumentHash,
    long Length,
    System.DateTimeOffset CreatedAt,
    string? DeviceLabel);
