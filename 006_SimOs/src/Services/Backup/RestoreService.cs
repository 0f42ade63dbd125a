/*
 * Lists the documents kept for the signed-in account and puts LED profiles, dashboards and
 * settings back on the computer. ListAsync reads cursor pages from the backup client. RestoreAsync
 * downloads each document's head revision and passes the bytes to the matching import service,
 * with a callback that chooses to import, skip or copy. When a restore yields a local hash, the
 * item is linked in the account's BackupStateStore. Settings go through PreviewSettingsAsync and
 * then ApplySettings, which acts only on a Ready preview. Active safe mode makes every public
 * method return early without touching the network or the configuration.
 */
using System.Globalization;

using SimOs.Content.Dashboard.Sharing;
using SimOs.Content.Led.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core;
using SimOs.Core.Diagnostics;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services.Account;
using SimOs.Services.Sharing;

namespace SimOs.Services.Backup;

/// <summary>
/// Lists the backed-up documents and puts items back on the computer. An
/// item is restored through the same import paths a shared file uses.
/// </summary>
public sealed class RestoreService : IRestoreService
{
    /// <summary>
    /// Caps the listing loop at 64 requests (page 0 through 63), so a server that keeps returning
    /// new cursors cannot keep it running. Documents beyond that are left out, and the listing
    /// still reports Completed.
    /// </summary>
    internal const int MaxPages = 64;

    private readonly IBackupApiClient _client;
    private readonly BackupStateStore _store;
    private readonly IAccountSession _session;
    private readonly ILedProfileImportService _ledImports;
    private readonly IDashboardImportService _dashboardImports;
    private readonly SafeModeState? _safeMode;
    /// <summary>
    /// Held as a function so each preview or apply reads the configuration current at that moment.
    /// It may return null, which callers check.
    /// </summary>
    private readonly Func<AppConfiguration> _configuration;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter? _logger;

    /// <summary>
    /// Uses the system clock and reads the configuration from applicationCore lazily, on each call
    /// rather than once here.
    /// </summary>
    public RestoreService(IBackupApiClient client, BackupStateStore store, IAccountSession session, ILedProfileImportService ledImports, IDashboardImportService dashboardImports, SafeModeState? safeMode, ApplicationCore applicationCore, ILoggerAdapter<RestoreService> logger)
        : this(client, store, session, ledImports, dashboardImports, safeMode, () => applicationCore.AppConfiguration, TimeProvider.System, logger)
    {
    }

    /// <summary>
    /// Lets the clock and the configuration source be supplied. Only safeMode and logger may be
    /// null.
    /// </summary>
    internal RestoreService(IBackupApiClient client, BackupStateStore store, IAccountSession session, ILedProfileImportService ledImports, IDashboardImportService dashboardImports, SafeModeState? safeMode, Func<AppConfiguration> configuration, TimeProvider timeProvider, ILoggerAdapter? logger)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _ledImports = ledImports ?? throw new ArgumentNullException(nameof(ledImports));
        _dashboardImports = dashboardImports ?? throw new ArgumentNullException(nameof(dashboardImports));
        _safeMode = safeMode;
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger;
    }

    /// <summary>
    /// A null safe mode state counts as inactive.
    /// </summary>
    private bool IsSafeMode => _safeMode?.IsActive == true;

    /// <summary>Reads every page of the documents kept for the account.</summary>
    public async Task<RestoreListing> ListAsync(CancellationToken cancellationToken)
    {
        if (IsSafeMode)
        {
            return new RestoreListing(RestoreRunStatus.SafeMode, []);
        }

        // Keyed by DocumentId. TryAdd keeps the first copy if a later page repeats a document.
        var documents = new Dictionary<Guid, BackupDocument>();
        string? cursor = null;
        int page = 0;
        while (page < MaxPages)
        {
            var response = await _client.ListDocumentsAsync(cursor, cancellationToken);
            var value = response.Value;
            if (value is null)
            {
                // SignedOut and Suspended get their own status. Any other error is reported as
                // Completed with an empty list and the failure attached, so callers must check the
                // failure. Documents gathered from earlier pages are dropped.
                return new RestoreListing(response.Failure.Error switch
                {
                    BackupError.SignedOut => RestoreRunStatus.SignedOut,
                    BackupError.Suspended => RestoreRunStatus.Suspended,
                    _ => RestoreRunStatus.Completed,
                }, [], response.Failure);
            }

            // Trashed documents never appear in the listing.
            foreach (var document in value.Documents.Where(document => document.TrashedAt is null))
            {
                documents.TryAdd(document.DocumentId, document);
            }

            // Stops when no cursor comes back or when the server echoes the cursor just used,
            // which would otherwise re-read the same page.
            if (value.NextCursor is null || value.NextCursor == cursor)
            {
                break;
            }

            cursor = value.NextCursor;
            page++;
        }

        return new RestoreListing(RestoreRunStatus.Completed, documents.Values.ToArray());
    }

    /// <summary>
    /// Restores the chosen progress items. Settings documents are not part
    /// of a restore run; they come through a settings preview.
    /// </summary>
    public async Task<RestoreRunSummary> RestoreAsync(IReadOnlyList<BackupDocument> documents, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // Checked before safe mode, so a settings document throws even while safe mode is active.
        if (documents.Any(document => document.Kind == BackupDocumentKind.Settings))
        {
            throw new ArgumentException("Settings documents are restored through a settings preview.", nameof(documents));
        }

        if (IsSafeMode)
        {
            _logger?.LogInformation("Safe mode: the restore did not run");
            return new RestoreRunSummary(RestoreRunStatus.SafeMode, []);
        }

        var account = _session.State;
        // Requires both SignedIn status and a non-null AccountId. Either missing gives SignedOut.
        if (account is not { Status: AccountStatus.SignedIn, AccountId: { } accountId })
        {
            return new RestoreRunSummary(RestoreRunStatus.SignedOut, []);
        }

        // Loaded once and passed through the loop. Each new link replaces it and is saved at once.
        var state = _store.Load(accountId);
        var results = new List<RestoreItemResult>();
        BackupError? stopped = null;
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // After a stopping error, the remaining documents are marked Failed with that error
            // without any download. Only cancellation ends the loop early.
            if (stopped is { } refused)
            {
                results.Add(new RestoreItemResult(document, RestoreItemStatus.Failed) { Error = refused });
                continue;
            }

            var download = await DownloadAsync(document, cancellationToken);
            if (download.Value is not { } revision)
            {
                var error = download.Failure.Error;
                results.Add(new RestoreItemResult(document, RestoreItemStatus.Failed) { Error = error });
                // Account-wide or service-wide errors stop the run. Any other error fails only
                // this item.
                if (error is BackupError.SignedOut or BackupError.Suspended or BackupError.Unavailable)
                {
                    stopped = error;
                }

                continue;
            }

            // Any kind other than LedProfile takes the dashboard path; settings were rejected
            // above.
            var (result, localHash) = document.Kind switch
            {
                BackupDocumentKind.LedProfile => await RestoreLedProfileAsync(document, revision, cancellationToken),
                _ => await RestoreDashboardAsync(document, revision, cancellationToken),
            };

            results.Add(result);
            // A link is written only when Describe returned a hash (kept id or identical skip), a
            // local id is known, and LinkFor did not refuse.
            if (localHash is not null &&
                result.LocalId is { } localId &&
                LinkFor(state, document, revision, localId, localHash) is { } linked)
            {
                state = linked;
                // Saved with CancellationToken.None so that a cancellation arriving now does not
                // lose the record of an item already imported.
                await _store.SaveAsync(accountId, state, CancellationToken.None);
            }
        }

        _logger?.LogInformation(
            "The restore added {0} items, skipped {1} and could not restore {2}",
            results.Count(result => result.Status is RestoreItemStatus.Restored or RestoreItemStatus.RestoredAsCopy),
            results.Count(result => result.Status == RestoreItemStatus.Skipped),
            results.Count(result => result.Status is RestoreItemStatus.Failed or RestoreItemStatus.Refused));
        // Only a Suspended stop changes the overall status. SignedOut or Unavailable stops still
        // report Completed, with the errors recorded on the items.
        return new RestoreRunSummary(stopped == BackupError.Suspended ? RestoreRunStatus.Suspended : RestoreRunStatus.Completed, results);
    }

    /// <summary>
    /// Compares the backed-up settings with what the computer is using now.
    /// Nothing changes until <see cref="ApplySettings"/> is called with a
    /// preview that came back in <see cref="SettingsRestoreStatus.Ready"/>.
    /// </summary>
    public async Task<SettingsRestorePreview> PreviewSettingsAsync(BackupDocument document, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Kind != BackupDocumentKind.Settings)
        {
            throw new ArgumentException("The document does not hold settings.", nameof(document));
        }

        if (IsSafeMode)
        {
            return new SettingsRestorePreview(document, SettingsRestoreStatus.SafeMode, null, []);
        }

        var download = await DownloadAsync(document, cancellationToken);
        if (download.Value is not { } revision)
        {
            return new SettingsRestorePreview(document, SettingsRestoreStatus.Failed, null, []) { Error = download.Failure.Error };
        }

        if (!SettingsBackup.TryParse(revision.Content, out var settings) || settings is null)
        {
            _logger?.LogInformation("A backed-up settings document failed the settings checks");
            return new SettingsRestorePreview(document, SettingsRestoreStatus.Refused, null, []);
        }

        var configuration = _configuration();
        if (configuration is null)
        {
            return new SettingsRestorePreview(document, SettingsRestoreStatus.Failed, settings, []);
        }

        var current = SettingsBackup.FromConfiguration(configuration);
        // Compares each name in IncludedSettings by reflection with Equals. Every name must be a
        // public property of SettingsBackup. For example, if only one listed property differs,
        // changes holds that one name and the status is Ready.
        var changes = SettingsBackup.IncludedSettings
            .Where(name => !Equals(typeof(SettingsBackup).GetProperty(name)!.GetValue(current), typeof(SettingsBackup).GetProperty(name)!.GetValue(settings)))
            .ToArray();
        return new SettingsRestorePreview(document, changes.Length == 0 ? SettingsRestoreStatus.Unchanged : SettingsRestoreStatus.Ready, settings, changes);
    }

    /// <summary>Applies a previewed settings restore to the running configuration.</summary>
    public bool ApplySettings(SettingsRestorePreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // The preview is not recomputed here, so its settings are applied even if the
        // configuration changed after the preview was made.
        if (IsSafeMode || preview is not { Status: SettingsRestoreStatus.Ready, Settings: { } settings })
        {
            return false;
        }

        var configuration = _configuration();
        if (configuration is null)
        {
            return false;
        }

        // Writes into the configuration object returned by the function.
        settings.ApplyTo(configuration);
        _logger?.LogInformation("Applied {0} backed-up settings", preview.Changes.Count);
        return true;
    }

    /// <summary>
    /// Records which branch the import callback took. It stays None when the callback never ran.
    /// </summary>
    private enum Placement { None, KeptId, SameIdSkipped, Copied }

    /// <summary>
    /// Returns null when the local item is already linked to a different backup document, so an
    /// existing link is never re-pointed. Otherwise it records the new revision and hash and keeps
    /// any existing CopyName.
    /// </summary>
    private static BackupState? LinkFor(BackupState state, BackupDocument document, BackupRevisionContent revision, string localId, string localHash)
    {
        var existing = state.Find(document.Kind, localId);
        if (existing is not null && existing.DocumentId != document.DocumentId)
        {
            return null;
        }

        return state.WithItem(new BackupItemState(document.Kind, localId, document.DocumentId, revision.RevisionId, localHash, existing?.CopyName));
    }

    /// <summary>
    /// The local item counts as identical if its hash equals the hash reported for the document or
    /// the hash of the content evaluated from the downloaded bytes.
    /// </summary>
    private static bool Matches(string localHash, string documentHash, string evaluatedHash)
    {
        return string.Equals(localHash, documentHash, StringComparison.Ordinal) ||
               string.Equals(localHash, evaluatedHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// With no local item of the same id, the import keeps the id. An identical item cancels the
    /// import, which becomes a skip. A differing item is imported as a copy under the suggested
    /// name. The branch is reported through ref because the returned choice alone does not carry
    /// it.
    /// </summary>
    private static ShareImportChoice Place<T>(T? existing, ShareImportSummary summary, Func<T, bool> isIdentical, ref Placement placement) where T : class
    {
        if (existing is null)
        {
            placement = Placement.KeptId;
            return new ShareImportChoice.Import();
        }

        if (isIdentical(existing))
        {
            placement = Placement.SameIdSkipped;
            return new ShareImportChoice.Cancel();
        }

        placement = Placement.Copied;
        return new ShareImportChoice.ImportAsCopy(summary.SuggestedCopyName);
    }

    /// <summary>
    /// A refusal with placement None becomes Failed, since no placement decision was made;
    /// otherwise it becomes Refused. An import returns a hash only for KeptId, so copies are never
    /// linked. A skip returns sameIdHash only for SameIdSkipped. For example, an identical existing
    /// item cancels the import, giving Skipped with LocalId set to its id, and RestoreAsync then
    /// links it.
    /// </summary>
    private static (RestoreItemResult Result, string? LocalHash) Describe(BackupDocument document, Placement placement, bool refused, string? message, string? localId, string? localName, string? sameId, string? importedHash, string? sameIdHash)
    {
        if (refused)
        {
            return (new RestoreItemResult(document, placement == Placement.None ? RestoreItemStatus.Failed : RestoreItemStatus.Refused) { Message = message }, null);
        }

        if (localId is not null)
        {
            var status = placement == Placement.Copied ? RestoreItemStatus.RestoredAsCopy : RestoreItemStatus.Restored;
            return (new RestoreItemResult(document, status) { LocalId = localId, LocalName = localName, Message = message }, placement == Placement.KeptId ? importedHash : null);
        }

        return (new RestoreItemResult(document, RestoreItemStatus.Skipped) { LocalId = sameId, Message = message }, placement == Placement.SameIdSkipped ? sameIdHash : null);
    }

    private Task<BackupResponse<BackupRevisionContent>> DownloadAsync(BackupDocument document, CancellationToken cancellationToken)
    {
        // Always fetches the document's HeadRevisionId as listed, retrying through BackupRetry
        // when the service is busy.
        return BackupRetry.WhenBusyAsync(() => _client.GetRevisionAsync(document.DocumentId, document.HeadRevisionId, cancellationToken), _timeProvider, cancellationToken);
    }

    private async Task<(RestoreItemResult Result, string? LocalHash)> RestoreLedProfileAsync(BackupDocument document, BackupRevisionContent revision, CancellationToken cancellationToken)
    {
        var placement = Placement.None;
        string? sameId = null;
        string? sameIdHash = null;
        // The callback fills sameId and sameIdHash during the import, and they are read afterwards
        // by Describe.
        var outcome = await _ledImports.ImportFromBytesAsync(revision.Content, (evaluation, summary) =>
        {
            // LED ids are formatted with "D" and the invariant culture, so they match the string
            // ids kept in the backup state.
            sameId = evaluation.Existing?.Id.ToString("D", CultureInfo.InvariantCulture);
            sameIdHash = evaluation.Existing is { } existing ? ContentHashes.CanonicalLedProfileHash(existing) : null;
            var evaluatedHash = evaluation.Profile is { } profile ? ContentHashes.CanonicalLedProfileHash(profile) : null;
            // The identity check ignores its argument and uses the captured hashes. Place calls it
            // only when an existing item is present, so sameIdHash is set by then.
            return Place(evaluation.Existing, summary, _ => Matches(sameIdHash!, revision.DocumentHash, evaluatedHash!), ref placement);
        }, "backup", cancellationToken);
        // The hash of the imported profile becomes the link hash when the original id was kept.
        return Describe(document, placement, outcome.Refused, outcome.Message, outcome.Imported?.Id.ToString("D", CultureInfo.InvariantCulture), outcome.Imported?.Name, sameId, outcome.Imported is { } imported ? ContentHashes.CanonicalLedProfileHash(imported) : null, sameIdHash);
    }

    private async Task<(RestoreItemResult Result, string? LocalHash)> RestoreDashboardAsync(BackupDocument document, BackupRevisionContent revision, CancellationToken cancellationToken)
    {
        var placement = Placement.None;
        string? sameId = null;
        string? sameIdHash = null;
        // Follows the same flow as the LED path. Dashboard ids are already strings, so no
        // formatting is needed.
        var outcome = await _dashboardImports.ImportFromBytesAsync(revision.Content, (evaluation, summary) =>
        {
            sameId = evaluation.Existing?.Id;
            sameIdHash = evaluation.Existing is { } existing ? ContentHashes.CanonicalDashboardHash(existing) : null;
            var evaluatedHash = evaluation.Layout is { } layout ? ContentHashes.CanonicalDashboardHash(layout) : null;
            return Place(evaluation.Existing, summary, _ => Matches(sameIdHash!, revision.DocumentHash, evaluatedHash!), ref placement);
        }, "backup", cancellationToken);
        return Describe(document, placement, outcome.Refused, outcome.Message, outcome.Imported?.Id, outcome.Imported?.Name, sameId, outcome.Imported is { } imported ? ContentHashes.CanonicalDashboardHash(imported) : null, sameIdHash);
    }
}
