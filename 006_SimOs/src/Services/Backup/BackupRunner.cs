using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Core;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Diagnostics;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Resources.Strings;
using SimOs.Services.Account;
using SimOs.Services.Sharing;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Services.Backup;

/// <summary>
/// Turns everything this PC holds (its LED profiles, its dashboards and its settings) into
/// shareable packages and saves them to the account. One run backs up every one of them,
/// <see cref="IBackupRunner"/> has the whole story.
/// </summary>
public sealed class BackupRunner : IBackupRunner
{
    /// <summary>
    /// This is the total number of calls made when the service is unavailable: the first try and
    /// one retry.
    /// </summary>
    internal const int MaxAttempts = 2;
    internal const string SettingsLocalId = "settings";

    // Mirrors the values' own limits, so the copies this PC writes are never one the account refuses.
    private const int MaxNameLength = 128;
    private const int MaxDeviceLabelLength = 64;

    private readonly IBackupApiClient _client;
    private readonly BackupStateStore _store;
    private readonly IAccountSession _session;
    private readonly IProfileManager _profiles;
    private readonly IDashboardManager _dashboards;
    private readonly LedMapRegistry _ledMaps;
    private readonly IDashboardImageSource _images;
    private readonly SafeModeState? _safeMode;
    private readonly Func<AppConfiguration?> _configuration;
    private readonly Func<string?> _version;
    private readonly string _deviceLabel;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter? _logger;

    // A second caller is answered rather than queued behind the run in progress.
    private int _running;

    /// <summary>
    /// The real runner, built from the application's own services.
    /// </summary>
    public BackupRunner(
        IBackupApiClient client,
        BackupStateStore store,
        IAccountSession session,
        IProfileManager profiles,
        IDashboardManager dashboards,
        LedMapRegistry ledMaps,
        DashboardAssetStore assets,
        SafeModeState? safeMode,
        ApplicationCore applicationCore,
        ILoggerAdapter<BackupRunner> logger)
        : this(client, store, session, profiles, dashboards, ledMaps,
               new FileDashboardImageSource(AppContext.BaseDirectory, DashboardsFolder.ForCurrentUser(),
                                            logger, assets, DashboardExportService.IsLocalFilePath),
               safeMode, () => applicationCore.AppConfiguration, () => applicationCore.Version,
               Environment.MachineName, TimeProvider.System, logger)
    { }

    // Internal so a test can tell this PC's two copies apart, and can give it a clock to move on.
    internal BackupRunner(
        IBackupApiClient client,
        BackupStateStore store,
        IAccountSession session,
        IProfileManager profiles,
        IDashboardManager dashboards,
        LedMapRegistry ledMaps,
        IDashboardImageSource images,
        SafeModeState? safeMode,
        Func<AppConfiguration?> configuration,
        Func<string?> version,
        string? deviceLabel,
        TimeProvider timeProvider,
        ILoggerAdapter? logger)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _dashboards = dashboards ?? throw new ArgumentNullException(nameof(dashboards));
        _ledMaps = ledMaps ?? throw new ArgumentNullException(nameof(ledMaps));
        _images = images ?? throw new ArgumentNullException(nameof(images));
        _safeMode = safeMode;
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _version = version ?? throw new ArgumentNullException(nameof(version));
        // The label is trimmed and capped once here, so every upload and copy name uses the same
        // text.
        _deviceLabel = ToDeviceLabel(deviceLabel);
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger;
    }

    // A dashboard's identity has to be a GUID: the shared package carries its ID that way. A
    // dashboard this build created already is one; one it did not is mapped to the same GUID on
    // every PC.
    internal static Guid DashboardDocumentId(string layoutId)
    {
        ArgumentNullException.ThrowIfNull(layoutId);

        // An all-zero GUID is not used as an identity; it is hashed like any other string that is
        // not a GUID.
        if (Guid.TryParse(layoutId, out var asGuid) && asGuid != Guid.Empty)
            return asGuid;

        Span<byte> hash = stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("simos-backup/dashboard/" + layoutId.ToLowerInvariant()), hash);
        // These two lines mark the GUID as version 8 in its high nibble and set the variant bits
        // to 10, so the result is a well-formed GUID rather than raw hash bytes.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x80);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        // Only the first 16 of the 32 hash bytes are used. Reading them big-endian keeps byte 6
        // and byte 8 where the version and variant bits were set.
        return new Guid(hash[..16], bigEndian: true);
    }

    public async Task<BackupRunSummary> BackUpNowAsync(CancellationToken cancellationToken)
    {
        if (_safeMode?.IsActive == true || _profiles.IsSafeMode)
        {
            _logger?.LogInformation("Safe mode: the backup did not run");
            return new BackupRunSummary(BackupRunStatus.SafeMode, Array.Empty<BackupItemResult>());
        }

        // Only the caller that moves the flag from 0 to 1 runs; any other caller gets
        // AlreadyRunning at once. The safe-mode check above comes first, so it never takes the
        // flag.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return new BackupRunSummary(BackupRunStatus.AlreadyRunning, Array.Empty<BackupItemResult>());

        try
        {
            // This check sits inside the try so that a signed-out return still clears the flag in
            // the finally.
            if (_session.State is not { Status: AccountStatus.SignedIn, AccountId: { } accountId })
                return new BackupRunSummary(BackupRunStatus.SignedOut, Array.Empty<BackupItemResult>());

            var state = _store.Load(accountId);

            // This PC keeps its one copy of its settings, so the first backup decides which, and
            // every backup after it reads and writes that document and nothing else.
            if (state.SettingsDocumentId is null)
                state = state with { SettingsDocumentId = Guid.CreateVersion7() };

            var results = new List<BackupItemResult>();
            BackupError? stopped = null;

            foreach (var candidate in Collect(state.SettingsDocumentId.Value))
            {
                // Cancellation throws out of the run. Items saved so far stay recorded, but
                // LastRun is not written.
                cancellationToken.ThrowIfCancellationRequested();

                // Once the run has stopped, every item left is reported with the error that stopped it.
                if (stopped is not null)
                {
                    // The enumeration still runs, so each remaining item is listed and hashed.
                    // None of them is packaged or uploaded.
                    results.Add(candidate.Result(BackupItemStatus.Failed) with { Error = stopped.Value });
                    continue;
                }

                var (result, updated) = await BackUpAsync(candidate, state, cancellationToken)
                    .ConfigureAwait(false);

                results.Add(result);

                // BackUpAsync returns the same state instance when nothing changed, so this
                // reference check is what decides whether there is anything to save.
                if (ReferenceEquals(updated, state) is false)
                {
                    state = updated;
                    // State is saved after every item, not only at the end, with
                    // CancellationToken.None. A cancel that comes later cannot lose a revision the
                    // service has already accepted, or leave the next run's precondition out of
                    // date.
                    await _store.SaveAsync(accountId, state, CancellationToken.None).ConfigureAwait(false);
                }

                // A signed-out or merely unreachable service is the same answer for every one of
                // them, so the run stops. A 403 is not: it is that item's refusal, and the rest are
                // worth finding out about.
                if (result.Error is BackupError.SignedOut or BackupError.Suspended or BackupError.Unavailable)
                    stopped = result.Error;
            }

            // Only Suspended changes the run status. A run stopped by SignedOut or Unavailable
            // still reports Completed, with the rest of its items marked failed.
            var summary = new BackupRunSummary(
                stopped == BackupError.Suspended ? BackupRunStatus.Suspended : BackupRunStatus.Completed,
                results);

            state = state with
            {
                LastRun = new BackupLastRun(_timeProvider.GetUtcNow(),
                                            summary.BackedUp, summary.Unchanged, summary.Failed),
            };
            // LastRun is written even when every item failed, so its counts always describe the
            // most recent run.
            await _store.SaveAsync(accountId, state, CancellationToken.None).ConfigureAwait(false);

            _logger?.LogInformation("The backup saved {0} items, {1} were unchanged and {2} failed",
                                    summary.BackedUp, summary.Unchanged, summary.Failed);

            return summary;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private static string ToDeviceLabel(string? name)
    {
        // A blank machine name becomes "PC". A long one is cut to 64 characters.
        var label = string.IsNullOrWhiteSpace(name) ? "PC" : name.Trim();
        return label.Length <= MaxDeviceLabelLength ? label : label[..MaxDeviceLabelLength];
    }

    private static string NameOrFallback(string? name, string fallback)
        => string.IsNullOrWhiteSpace(name) ? fallback : name;

    private string CopyNameFor(string name)
    {
        // The copy's name has to check against the same limit the account does, so the room is
        // made on the name and the PC's name kept in full.
        var full = string.Format(CultureInfo.CurrentCulture, SharingStrings.Backup_CopyNameFormat, name, _deviceLabel);
        if (full.Length <= MaxNameLength)
            return full;

        // The name loses as many characters as the formatted result runs over. For example, if the
        // full text is 140 characters, 12 are cut from the name, so a 120-character name keeps
        // 108. At least one character always stays.
        var shortened = name[..Math.Max(1, name.Length - (full.Length - MaxNameLength))];
        full = string.Format(CultureInfo.CurrentCulture, SharingStrings.Backup_CopyNameFormat, shortened, _deviceLabel);
        // If the format and the PC's name alone go past the limit, this last cut falls on the PC's
        // name as well.
        return full.Length <= MaxNameLength ? full : full[..MaxNameLength];
    }

    // The licence a shared package carries is a signed legal statement about what a recipient may
    // do with it, and this backup is the person's own account and their own machines, so it never
    // mints one.

    private string ExportedBy()
    {
        var version = _version();
        return string.IsNullOrWhiteSpace(version) ? "simOS" : $"simOS {version}";
    }

    private IEnumerable<Candidate> Collect(Guid settingsDocumentId)
    {
        // The packaging is lazy for the same reason the candidate list is: a dashboard package
        // carries its images, and an image this PC cannot read is a reason to skip that dashboard,
        // not a reason to fail the backup of everything else.
        foreach (var profile in _profiles.ListLocalProfiles())
        {
            // A profile with an empty ID is skipped because it has no stable identity to back up
            // under.
            if (profile.Id == Guid.Empty)
                continue;

            // The hash is taken from the local profile, never from the copy-identity version the
            // export may build. This is why a later unchanged check compares against local
            // content.
            yield return new Candidate(
                BackupDocumentKind.LedProfile,
                profile.Id.ToString("D", CultureInfo.InvariantCulture),
                NameOrFallback(profile.Name, SharingStrings.Backup_UntitledLedProfile),
                profile.Id,
                SimOs.Content.Sharing.ContentHashes.CanonicalLedProfileHash(profile),
                identity => ExportProfile(identity is null
                    ? profile
                    : profile with { Id = identity.Value.DocumentId, Name = identity.Value.Name }));
        }

        // Built-in layouts are not backed up.
        foreach (var layout in _dashboards.AvailableLayouts.Where(layout => layout.IsBuiltIn is false))
        {
            yield return new Candidate(
                BackupDocumentKind.Dashboard,
                layout.Id,
                NameOrFallback(layout.Name, SharingStrings.Backup_UntitledDashboard),
                DashboardDocumentId(layout.Id),
                SimOs.Content.Sharing.ContentHashes.CanonicalDashboardHash(layout),
                identity => ExportDashboard(identity is null
                    ? layout
                    : layout with
                    {
                        Id = identity.Value.DocumentId.ToString("N", CultureInfo.InvariantCulture),
                        Name = identity.Value.Name,
                    }));
        }

        // With no configuration, there is no settings item in this run.
        var configuration = _configuration();
        if (configuration is not null)
        {
            // Settings are serialized once, here. The hash and the uploaded bytes come from the
            // same JSON, and the export ignores any identity it is given.
            var settings = SettingsBackup.FromConfiguration(configuration).ToJson();
            yield return new Candidate(
                BackupDocumentKind.Settings,
                SettingsLocalId,
                SharingStrings.Backup_SettingsName,
                settingsDocumentId,
                SimOs.Content.Sharing.ContentHashes.Sha256Hex(settings),
                _ => new PackagedItem(settings, null));
        }
    }

    private PackagedItem ExportProfile(LedProfile profile)
    {
        // A map descriptor goes into the package only when the profile has a wheel key and that
        // map is registered.
        LedMapDescriptor? descriptor =
            !string.IsNullOrEmpty(profile.WheelKey) && _ledMaps.TryGetLedMap(profile.WheelKey) is { } map
                ? LedMapDescriptorFactory.Create(map, profile.WheelKey)
                : null;

        var package = LedProfileShare.Export(
            profile, descriptor, ExportedBy(), _timeProvider.GetUtcNow(), license: null);

        return new PackagedItem(package, null);
    }

    private PackagedItem ExportDashboard(DashboardLayout layout)
    {
        var export = DashboardShare.Export(layout, ReadImage, ExportedBy(), _timeProvider.GetUtcNow());
        // A refusal is reported only when no package came back.
        return new PackagedItem(export.Package,
                                export.Package is null ? export.Refusal : null);
    }

    private byte[] ReadImage(DashboardImageReference reference)
    {
        try
        {
            return reference.Kind == DashboardImageKind.BackgroundImage
                ? _images.ReadBackgroundImage(reference.Key)
                : _images.ReadComponentImage(reference.Key);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException
                                      or System.Security.SecurityException or UnauthorizedAccessException)
        {
            // Only the exception type is logged, never the image key or its path. The unreadable
            // image then comes back as null.
            _logger?.LogWarning("A dashboard image could not be read for the backup ({0})", ex.GetType().Name);
            return null;
        }
    }

    private async Task<(BackupItemResult Result, BackupState State)> BackUpAsync(
        Candidate candidate, BackupState state, CancellationToken cancellationToken)
    {
        var remembered = state.Find(candidate.Kind, candidate.LocalId);

        // A remembered settings document that is not the one this PC now keeps is written again
        // rather than taken as unchanged.
        if (candidate.Kind == BackupDocumentKind.Settings && remembered is not null && remembered.DocumentId != candidate.DocumentId)
            remembered = null;

        if (remembered is not null
            && string.Equals(remembered.DocumentHash, candidate.DocumentHash, StringComparison.Ordinal))
        {
            return (candidate.Result(BackupItemStatus.Unchanged), state);
        }

        // Once an item has been saved as a copy, its remembered ID and copy name are the copy's.
        // Every later run keeps writing to that copy.
        var documentId = remembered?.DocumentId ?? candidate.DocumentId;
        var copyName = remembered?.CopyName;

        // The identity the package is made with. An item that was saved as a copy is packaged under
        // the copy's identity rather than its local one, so the success below, the remembered
        // revision and every later unchanged check agree about what it is.

        // Only an item whose export came back with a package is saved, so an export that refuses or
        // throws says what was wrong with that item.
        var prepared = TryExport(candidate, copyName is null ? null : (documentId, copyName));
        if (prepared.Content is not { } content)
            return (candidate.Result(BackupItemStatus.Failed) with { ExportRefusal = prepared.Refusal }, state);

        // The remembered revision is sent as the base. A first write sends none.
        var write = await PutAsync(candidate, documentId, copyName ?? candidate.Name,
                                   remembered?.RevisionId, content, cancellationToken)
            .ConfigureAwait(false);

        if (write.Value is { } result)
        {
            var updated = state.WithItem(new BackupItemState(
                candidate.Kind, candidate.LocalId, documentId, result.RevisionId, candidate.DocumentHash,
                copyName));

            return (candidate.Result(BackupItemStatus.BackedUp), updated);
        }

        var failure = write.Failure;
        // Only a precondition failure leads to a copy; every other error fails just this item.
        if (failure.Error != BackupError.PreconditionFailed)
            return (FailedAtService(candidate, failure), state);

        // Someone else changed this document since the last run, and they changed it to something
        // this PC does not hold. That is the one case a copy is right: the two PCs stay in step,
        // and the version this PC would have gone on writing is not gone.
        //
        // One exception. If the head the refusal names carries the same hash as this PC's item, the
        // account already holds this item's content, and the copy would be made of nothing. It is
        // the reply to a run the service finished writing while nothing that came back reached this
        // PC, and trying again is what reports the conflict again.
        if (failure is { HeadRevisionId: { } knownHead, HeadDocumentHash: { } knownHash }
            && string.Equals(knownHash, candidate.DocumentHash, StringComparison.Ordinal))
        {
            // The head revision is adopted as the remembered one. The next write is then based on
            // what the account holds, and that write does not conflict again.
            return (candidate.Result(BackupItemStatus.Unchanged), state.WithItem(
                new BackupItemState(candidate.Kind, candidate.LocalId, documentId, knownHead,
                                    knownHash, copyName)));
        }

        return await BackUpAsCopyAsync(candidate, state, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(BackupItemResult Result, BackupState State)> BackUpAsCopyAsync(
        Candidate candidate, BackupState state, CancellationToken cancellationToken)
    {
        // The settings keep one copy per PC and nothing more: saving a second one every time the
        // other machine wins a round is how an account ends up with a document per backup.
        var copyId = Guid.CreateVersion7();
        var isSettings = candidate.Kind == BackupDocumentKind.Settings;
        // Settings copies keep the settings name and no copy name. Their new ID is recorded as
        // SettingsDocumentId instead.
        var copyName = isSettings ? null : CopyNameFor(candidate.Name);

        var prepared = TryExport(candidate, copyName is null ? null : (copyId, copyName));
        if (prepared.Content is not { } content)
            return (candidate.Result(BackupItemStatus.Failed) with { ExportRefusal = prepared.Refusal }, state);

        // No base revision is sent because the copy is a new document.
        var write = await PutAsync(candidate, copyId, copyName ?? candidate.Name, null, content, cancellationToken)
            .ConfigureAwait(false);

        if (write.Value is not { } result)
            return (FailedAtService(candidate, write.Failure), state);

        var updated = state.WithItem(new BackupItemState(
            candidate.Kind, candidate.LocalId, copyId, result.RevisionId, candidate.DocumentHash, copyName));

        // From now on this PC reads and writes the copy as its one settings document.
        if (isSettings)
            updated = updated with { SettingsDocumentId = copyId };

        _logger?.LogInformation("Another PC backed up a {0} since this PC did, so this PC's version was saved as a copy",
                                candidate.Kind);

        return (candidate.Result(BackupItemStatus.BackedUpAsCopy), updated);
    }

    private static BackupItemResult FailedAtService(Candidate candidate, BackupFailure failure)
        => candidate.Result(BackupItemStatus.Failed) with { Error = failure.Error, Limit = failure.Limit };

    private PackagedItem TryExport(Candidate candidate, (Guid DocumentId, string Name)? identity)
    {
        try
        {
            return candidate.Export(identity);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // A profile or dashboard that cannot be packaged fails this one item alone.
            _logger?.LogWarning("A {0} could not be packaged for the backup ({1})", candidate.Kind, ex.GetType().Name);

            return new PackagedItem(null,
                                    null);
        }
    }

    private async Task<BackupResponse<BackupWriteResult>> PutAsync(
        Candidate candidate, Guid documentId, string name, Guid? basedOn, byte[] content,
        CancellationToken cancellationToken)
    {
        // One request identity is shared by every attempt in this call. A copy upload makes its
        // own call, so it gets a new identity.
        var upload = new BackupUpload(
            documentId, candidate.Kind, name, candidate.DocumentHash, _deviceLabel, Guid.CreateVersion7(),
            basedOn, content);

        var response = await BackupRetry.WhenBusyAsync(
            () => _client.PutDocumentAsync(upload, cancellationToken), _timeProvider, cancellationToken)
            .ConfigureAwait(false);

        // An unavailable service is given one more try. The upload keeps its own request identity,
        // so a retry cannot write the document twice.
        for (var attempt = 1; attempt < MaxAttempts && response.Failure?.Error == BackupError.Unavailable; attempt++)
        {
            response = await BackupRetry.WhenBusyAsync(
                () => _client.PutDocumentAsync(upload, cancellationToken), _timeProvider, cancellationToken)
                .ConfigureAwait(false);
        }

        return response;
    }

    private readonly record struct PackagedItem(byte[] Content, DashboardExportRefusal? Refusal);

    /// <summary>
    /// Export takes the identity to package under. Null means the item's own local identity.
    /// </summary>
    private sealed record Candidate(
        BackupDocumentKind Kind,
        string LocalId,
        string Name,
        Guid DocumentId,
        string DocumentHash,
        Func<(Guid DocumentId, string Name)?, PackagedItem> Export)
    {
        public BackupItemResult Result(BackupItemStatus status)
            => new(Kind, LocalId, Name, status);
    }
}
