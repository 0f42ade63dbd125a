using SimOs.Content.Dashboard.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.Services.Sharing;

namespace SimOs.Services.Library.Kinds;

/// <summary>
///     The dashboard kind. Detection is the envelope's kind and version: only a dashboard layout
///     is installable, and a future kind or a later version than this build reads is refused by name.
///     Its clash is the identity and content prompt, single or multiple either way, and its
///     library page is the list of installed dashboards with the export action on each.
/// </summary>
[ServiceRegistration]
public sealed class DashboardKind : ILibraryContentKind
{
    private readonly IDashboardImportService _imports;
    private readonly IDashboardManager _dashboards;
    private readonly FileDashboardImageSource _images;
    private readonly Func<string?> _version;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter? _logger;
    private readonly LibraryDashboardPreviewRenderer? _preview;

    /// <param name="assets">
    ///     Backs the asset twin built for a dashboard reference no stream has been prepared for (a rooted
    ///     path outside the library folder) and for a read that hit a migration; the absent store falls
    ///     back to a fresh default one, the controls the same reasoning as elsewhere.
    /// </param>
    public DashboardKind(
        IDashboardImportService imports,
        IDashboardManager dashboards,
        DashboardAssetStore? assets = null,
        SimOs.Core.ApplicationCore? applicationCore = null,
        ILoggerAdapter<DashboardKind>? logger = null,
        LibraryDashboardPreviewRenderer? preview = null) : this(
        imports,
        dashboards,
        new FileDashboardImageSource(
            AppContext.BaseDirectory,
            DashboardsFolder.ForCurrentUser(),
            logger,
            assets,
            DashboardExportService.IsLocalFilePath),
        () => applicationCore?.Version,
        TimeProvider.System,
        logger,
        preview)
    {
    }

    /// <summary>Test seam: a caller supplies the image source directly, and the clock with the build.</summary>
    internal DashboardKind(
        IDashboardImportService imports,
        IDashboardManager dashboards,
        FileDashboardImageSource images,
        Func<string?> version,
        TimeProvider timeProvider,
        ILoggerAdapter? logger,
        LibraryDashboardPreviewRenderer? preview = null)
    {
        _preview = preview;
        _imports = imports;
        _dashboards = dashboards;
        _images = images;
        _version = version;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Category => SharingStrings.Library_Category_Dashboards;

    /// <inheritdoc />
    public IReadOnlyList<string> Extensions { get; } = [".simosdash"];

    /// <inheritdoc />
    public long HeldBytes(LibraryCandidate candidate)
        => candidate.Bytes.Length + (candidate.Evaluation is DashboardImportEvaluation evaluation
            ? evaluation.Assets.Sum(asset => (long)asset.Bytes.Length)
            : 0);

    /// <inheritdoc />
    public LibraryCandidate DropBytes(LibraryCandidate candidate)
        => candidate with
        {
            Bytes = ReadOnlyMemory<byte>.Empty,
            Evaluation = candidate.Evaluation is DashboardImportEvaluation evaluation && evaluation.Assets is { Count: > 0 }
                ? evaluation with { Assets = [] }
                : candidate.Evaluation
        };

    /// <inheritdoc />
    public async Task<LibraryCandidate> EvaluateAsync(
        string sourcePath,
        ReadOnlyMemory<byte> bytes,
        CancellationToken ct)
    {
        // A null path throws here, before any evaluation work is started, so every candidate this
        // kind returns carries a source path.
        ArgumentNullException.ThrowIfNull(sourcePath);
        DashboardImportEvaluation evaluation = await _imports.EvaluateAsync(bytes, ct).ConfigureAwait(false);
        // The source is a hashing axis, and a file's is its own sha256: the write-down
        // reads this, and the dashboard lands under its key on install.
        string contentKey = evaluation.PackageSha256 ??
            ContentHashes.Sha256Hex(bytes.Span);
        // A refusal carries no layout (what it parsed could not be trusted); it reaching a candidate at
        // all means the hand-off passed this kind something it could not evaluate, which the shell never
        // does, but it still gets the contract's candidate rather than a throw.
        DashboardLayout? layout = evaluation.Layout;
        // With no layout there is no name or id to show, so the file name without its extension
        // stands in as the display name and the id stays null.
        if (layout is null)
        {
            // The bytes and the evaluation are still kept on the refused candidate, so HeldBytes
            // counts them until DropBytes clears them.
            return new LibraryCandidate(
                sourcePath,
                bytes,
                this,
                Path.GetFileNameWithoutExtension(sourcePath),
                LibraryContentKinds.DashboardsGroup,
                LibraryStatus.CannotImport,
                DashboardImportService.DescribeRefusal(evaluation),
                [],
                null,
                contentKey,
                evaluation);
        }

        // The already-imported info is the import result's: KnownBySource is two values off a
        // list this kind already holds, the identical value against the clash's existing.
        bool knownBySource = _dashboards.AvailableLayouts.Any(layout =>
            DashboardOrigin.TryRead(layout, out DashboardOrigin? origin)
            && string.Equals(origin.PackageSha256, contentKey, StringComparison.OrdinalIgnoreCase));
        // Identical content under the same identity counts as already present, even when the
        // package hash differs from any recorded origin.
        bool identical = evaluation.Existing is not null
            && ContentHashes.CanonicalDashboardHash(evaluation.Existing) == ContentHashes.CanonicalDashboardHash(layout);
        // Already present wins over replacement: a match by source hash or by canonical content
        // reports AlreadyHave even when an existing dashboard would otherwise be replaced.
        LibraryStatus status = knownBySource || identical
            ? LibraryStatus.AlreadyHave
            : evaluation.Existing is not null
                ? LibraryStatus.Replaces
                : LibraryStatus.New;
        // The layout id is the candidate's identity and the package hash is its content key; both
        // are carried forward to install and to the write-down.
        return new LibraryCandidate(
            sourcePath,
            bytes,
            this,
            layout.Name,
            LibraryContentKinds.DashboardsGroup,
            status,
            Reason: null,
            DashboardImportService.DescribeWarnings(evaluation),
            layout.Id,
            contentKey,
            evaluation) { Author = layout.Author };
    }

    /// <inheritdoc />
    public async Task<LibraryInstallResult> InstallAsync(
        LibraryCandidate candidate,
        LibraryClashRule rule,
        Guid? target,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The install re-reads the candidate's bytes rather than reusing the evaluation, so it
        // only works on a candidate whose bytes have not been dropped.
        DashboardImportOutcome outcome = await _imports.ImportFromBytesAsync(
            candidate.Bytes,
            (evaluation, summary) => LibraryContentKinds.Choose(rule, evaluation.Existing is not null, summary),
            "file",
            ct).ConfigureAwait(false);
        // Success means the import produced a layout; a cancelled or refused clash choice returns
        // the import's message with success false.
        return new LibraryInstallResult(outcome.Imported is not null, outcome.Message) { Copied = outcome.Copied };
    }

    /// <inheritdoc />
    public IEnumerable<LibraryItem> ListItems()
    {
        foreach (DashboardLayout layout in _dashboards.AvailableLayouts)
        {
            // A shipped layout is the app's own; the library lists what a user put there.
            if (layout.IsBuiltIn)
            {
                continue;
            }

            // A layout with no readable origin has a null source, which DescribeSource receives as
            // is and which still counts as exportable.
            string? source = DashboardOrigin.TryRead(layout, out DashboardOrigin? origin)
                ? origin.Source
                : null;
            // A catalogue dashboard is not exportable.
            yield return new LibraryItem(
                this,
                layout.Id,
                layout.Name,
                LibraryContentKinds.DashboardsGroup,
                LibraryContentKinds.DescribeSource(source),
                HasUpdate: false,
                License: null,
                IsOwn: source != "catalog",
                ContentKey: ContentHashes.CanonicalDashboardHash(layout),
                Model: layout) { Author = layout.Author };
        }
    }

    /// <inheritdoc />
    public async Task<LibraryExportFile?> ExportAsync(LibraryItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // An item whose model is not a dashboard layout gives no export file rather than a throw.
        if (item.Model is not DashboardLayout layout)
        {
            return null;
        }

        // The build label and the timestamp are read once before the work starts, so the package
        // is stamped with the moment the export began.
        string exportedBy = ShareExportedBy.Label(_version());
        DateTimeOffset exportedAt = _timeProvider.GetUtcNow();
        // The work runs on the row's own build; the file returned here is what the work produced whether
        // it refused or not, and the file pane shows a refusal on the file.
        DashboardExportResult result = await Task.Run(
            () => DashboardShare.Export(
                layout,
                reference => DashboardExportService.ReadLocalImage(_images, _logger, reference),
                exportedBy,
                exportedAt),
            ct).ConfigureAwait(false);
        // The suggested name is the same whether or not the export was refused, so a refusal still
        // names the file it is about.
        string suggestedName = ShareFileNames.SuggestedExportFileName(layout.Name, ".simosdash");
        // A refused export returns an empty package with no changes and the refusal text, rather
        // than null; null is kept for a model of the wrong type.
        return result.Package is not null
            ? new LibraryExportFile(suggestedName, result.Package, DashboardExportService.DescribeChanges(result))
            : new LibraryExportFile(
                suggestedName,
                [],
                [],
                Refusal: DashboardExportService.DescribeRefusal(result.Refusal));
    }

    /// <inheritdoc />
    public Task<System.Windows.Media.Imaging.BitmapSource?> RenderItemPreviewAsync(
        LibraryItem item,
        CancellationToken ct)
    {
        // The library row's picture: the shared renderer's residual call, the dashboard artwork.
        if (item.Model is not DashboardLayout layout || _preview is null)
        {
            // With no renderer wired in, every row simply has no picture.
            return Task.FromResult<System.Windows.Media.Imaging.BitmapSource?>(null);
        }

        return _preview.RenderAsync(layout, ct);
    }

    /// <inheritdoc />
    public Task<System.Windows.Media.Imaging.BitmapSource?> RenderCandidatePreviewAsync(
        LibraryCandidate candidate,
        CancellationToken ct)
    {
        // From the evaluation and this kind's own catalog, no disk read and no media round trip (the
        // artwork is in hand from the read, decoded through the same catalog).
        if (candidate.Evaluation is not DashboardImportEvaluation { Layout: not null } evaluation || _preview is null)
        {
            // A refused candidate has no layout, so it gets no preview even when a renderer is
            // present.
            return Task.FromResult<System.Windows.Media.Imaging.BitmapSource?>(null);
        }

        return _preview.RenderAsync(candidate, evaluation, ct);
    }
}
