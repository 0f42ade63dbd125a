using System.Globalization;
using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Resources.Strings;
using SimOs.Services.Catalog;
using SimOs.Services.Sharing;

namespace SimOs.Services.Library.Kinds;

/// <summary>
///     The LED profile kind: the .simosled envelope and a bare .json, two extensions and one kind each
///     way (detection is the stream's own content after that). Its import is the existing
///     LedProfileImportService reached through the contract; its clash is the identity and
///     content kind, which always opens the prompt, and its library page is the browsing pane's
///     profile list moved here, the row shape unchanged, the export menu unchanged
///     beyond the open choice the shell shares and the two edges: no headers a
///     profile never has, one click is not enough, the choice stays open on a failure (closing drops
///     the redaction and its explanation), and the picker's forget menu is not here at all.
/// </summary>
[ServiceRegistration]
public sealed class LedProfileKind : ILibraryContentKind
{
    private const string JsonExtension = ".json";

    private readonly ILedProfileImportService _imports;
    private readonly IProfileManager _profiles;
    private readonly ICatalogUpdateService _catalogUpdates;
    private readonly LedMapRegistry? _ledMaps;
    private readonly ApplicationCore? _applicationCore;
    private readonly TimeProvider _timeProvider;
    private readonly ILedImportRoute? _importRoute;
    private readonly ILedProfileInUseRefresher? _inUseRefresher;
    private readonly LibraryLedPreviewRenderer? _preview;

    /// <summary>.simosled first, then the bare document.</summary>
    public IReadOnlyList<string> Extensions { get; } = [".simosled", JsonExtension];

    /// <param name="ledMaps">
    ///     Supplies a profile's map identity (wheel key, landmarks) and pixel count when exporting,
    ///     so the package carries the wheel's own map rather than a fallback from migrated profiles
    ///     with no declared PixelCount. Optional: a test's construction supplies none. When absent or
    ///     the wheel key is no longer registered, exports carry no map.
    /// </param>
    /// <param name="applicationCore">Stamps the exporting SimOS build onto exported packages; optional.</param>
    /// <param name="timeProvider">Clock for the exporting timestamp; the system clock when none is given.</param>
    public LedProfileKind(
        ILedProfileImportService imports,
        IProfileManager profiles,
        ICatalogUpdateService catalogUpdates,
        LedMapRegistry? ledMaps = null,
        ApplicationCore? applicationCore = null,
        TimeProvider? timeProvider = null,
        ILedImportRoute? importRoute = null,
        ILedProfileInUseRefresher? inUseRefresher = null,
        LibraryLedPreviewRenderer? preview = null)
    {
        _preview = preview;
        _importRoute = importRoute;
        _inUseRefresher = inUseRefresher;
        _imports = imports;
        _profiles = profiles;
        _catalogUpdates = catalogUpdates;
        _ledMaps = ledMaps;
        _applicationCore = applicationCore;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public string Category => SharingStrings.Library_Category_LedProfiles;

    /// <summary>
    ///     Its folder forms: a .simosled folder (a folder copied out of the library together with its
    ///     artworks) is evaluated as the envelope it reassembles. A bare .json has no folder form.
    /// </summary>
    public IReadOnlyList<string> FolderExtensions => [".simosled"];

    /// <inheritdoc />
    public async Task<LibraryCandidate> EvaluateAsync(string sourcePath, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        // A null path throws before the import service is asked to evaluate anything.
        ArgumentNullException.ThrowIfNull(sourcePath);
        LedImportEvaluation evaluation = await _imports.EvaluateAsync(bytes, ct).ConfigureAwait(false);
        // The source is a hashing axis, derived from the same bytes the candidate carries
        // (the envelope's recorded hash, else their own): the write-down reads it off this candidate
        // when a source is in use, and the profile lands under it on install.
        string contentKey = evaluation.PackageSha256 ??
            ContentHashes.Sha256Hex(bytes.Span);
        // The group is the profile's wheel, else the wheel the file names.
        LibraryGroupKey group = LibraryContentKinds.WheelGroup(evaluation.Profile?.WheelKey ?? evaluation.WheelKey);
        // A refusal still takes the wheel group from the file when the file names one, so a
        // refused profile sorts under its wheel.
        if (evaluation.Profile is not { } candidate)
        {
            return new LibraryCandidate(
                sourcePath,
                bytes,
                this,
                Path.GetFileNameWithoutExtension(sourcePath),
                group,
                LibraryStatus.CannotImport,
                LedProfileImportService.DescribeRefusal(evaluation),
                [],
                null,
                contentKey,
                evaluation);
        }

        // The order of the arms matters: an identical match, then an existing profile with equal
        // canonical content, both report AlreadyHave before any existing profile reports Replaces.
        LibraryStatus status = evaluation switch
        {
            { Identical: not null } => LibraryStatus.AlreadyHave,
            { Existing: { } existing } when ContentHashes.CanonicalLedProfileHash(existing) == ContentHashes.CanonicalLedProfileHash(candidate)
                => LibraryStatus.AlreadyHave,
            { Existing: not null } => LibraryStatus.Replaces,
            _ => LibraryStatus.New
        };
        // The id is written in "D" form with the invariant culture, so it matches the item keys
        // that ListItems writes.
        return new LibraryCandidate(
            sourcePath,
            bytes,
            this,
            candidate.Name,
            group,
            status,
            Reason: null,
            LedProfileImportService.DescribeWarnings(evaluation),
            candidate.Id.ToString("D", CultureInfo.InvariantCulture),
            contentKey,
            evaluation) { Author = candidate.Author };
    }

    /// <inheritdoc />
    public async Task<LibraryInstallResult> InstallAsync(
        LibraryCandidate candidate,
        LibraryClashRule rule,
        Guid? target,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The clash callback captures this variable; it is set only when an overwrite is stopped
        // because of unsaved edits.
        string? unsaved = null;
        LedProfileImportOutcome outcome = await _imports.ImportFromBytesAsync(
            candidate.Bytes,
            (evaluation, summary) =>
            {
                ShareImportChoice choice = LibraryContentKinds.Choose(rule, evaluation.Existing is not null, summary);
                // An overwrite of a profile that has unsaved edits in the editor is turned into a
                // cancel, so the import never silently discards those edits.
                if (choice is ShareImportChoice.Overwrite && evaluation.Existing is { } importing
                    && _importRoute?.AnyHasUnsavedChanges(importing.Id) == true)
                {
                    unsaved = SharingStrings.Library_Import_UnsavedEdits;
                    return new ShareImportChoice.Cancel();
                }

                return choice;
            },
            new ShareImportOrigin("file"),
            ct).ConfigureAwait(false);
        // A cancel for unsaved edits reports its own message in place of the import's generic
        // cancel message.
        if (unsaved is not null)
        {
            return new LibraryInstallResult(false, unsaved);
        }

        // Only an overwrite refreshes the profile in use, because a newly added profile cannot be
        // in use yet.
        if (outcome is { Imported: { } newProfile, Overwrote: true })
        {
            _inUseRefresher?.Refresh(newProfile.Id);
        }

        return new LibraryInstallResult(outcome.Imported is not null, outcome.Message) { Copied = outcome.Copied };
    }

    /// <inheritdoc />
    public IEnumerable<LibraryItem> ListItems()
    {
        // The set of catalogue updates is built once per listing, so each row's HasUpdate check is
        // a set lookup.
        HashSet<Guid> updated = [.. _catalogUpdates.Updates.Select(update => update.Installed.ProfileId)];
        foreach (LedProfile profile in _profiles.ListLocalProfiles())
        {
            LedOriginRecord? origin = LedOrigins.TryReadProfile(profile, out LedOriginRecord? record)
                ? record
                : null;
            string? source = origin?.Source;
            // A catalogue profile is not exportable.
            bool exportable = origin?.IsCatalog != true;
            yield return new LibraryItem(
                this,
                profile.Id.ToString("D", CultureInfo.InvariantCulture),
                profile.Name,
                LibraryContentKinds.WheelGroup(profile.WheelKey),
                LibraryContentKinds.DescribeSource(source),
                HasUpdate: updated.Contains(profile.Id),
                origin?.License,
                exportable,
                ContentHashes.CanonicalLedProfileHash(profile),
                Model: profile) { Handle = origin?.Handle, Author = profile.Author };
        }
    }

    /// <inheritdoc />
    public async Task<LibraryExportFile?> ExportAsync(LibraryItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Model is not LedProfile profile)
        {
            return null;
        }

        // The wheel's map is resolved with the work. No device is consulted: the export is the saved
        // profile as it stands.
        string exportedBy = ShareExportedBy.Label(_applicationCore?.Version);
        // The build label and the timestamp are read before the background work, so the package
        // records when the export began.
        DateTimeOffset exportedAt = _timeProvider.GetUtcNow();
        byte[] package = await Task.Run(
            () =>
            {
                // An empty wheel key, or no map registry, or a wheel that is no longer registered,
                // all export with no map.
                LedMapDescriptor? currentMap = !string.IsNullOrEmpty(profile.WheelKey) && _ledMaps?.TryGetLedMap(profile.WheelKey) is { } map
                    ? LedMapDescriptorFactory.Create(map, profile.WheelKey)
                    : null;
                return LedProfileShare.Export(profile, currentMap, exportedBy, exportedAt, null);
            },
            ct).ConfigureAwait(false);
        return new LibraryExportFile(ShareFileNames.SuggestedExportFileName(profile.Name, ".simosled"), package, []);
    }

    /// <inheritdoc />
    public Task<System.Windows.Media.Imaging.BitmapSource?> RenderItemPreviewAsync(LibraryItem item, CancellationToken ct)
    {
        // The library row's picture: the shared renderer's call for the profile.
        if (item.Model is not LedProfile profile || _preview is null)
        {
            return Task.FromResult<System.Windows.Media.Imaging.BitmapSource?>(null);
        }

        return _preview.RenderAsync(profile, ct);
    }

    /// <inheritdoc />
    public Task<System.Windows.Media.Imaging.BitmapSource?> RenderCandidatePreviewAsync(
        LibraryCandidate candidate,
        CancellationToken ct)
    {
        // From the evaluation's decoded profile and this kind's own catalogue: no disk read, no media
        // round trip (the artworks are in hand from the read).
        if (candidate.Evaluation is not LedImportEvaluation { Profile: { } profile } || _preview is null)
        {
            return Task.FromResult<System.Windows.Media.Imaging.BitmapSource?>(null);
        }

        return _preview.RenderAsync(profile, ct);
    }
}
