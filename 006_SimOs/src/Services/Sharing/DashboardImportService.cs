/*
 * Imports a shared dashboard package, either from a file the user picked or from bytes handed in
 * by a caller, and reports the result as an outcome record. Both entry points first refuse under
 * active safe mode, then funnel into one private pipeline. That pipeline snapshots the stored
 * layouts, evaluates the package off the UI thread, builds a summary and asks a chooser whether to
 * import, overwrite, copy or cancel. The file path confirms through the prompt service, optionally
 * with a rendered preview, and shows snackbars; the bytes path uses the caller's synchronous
 * chooser and stays silent. Images are stored before the layout is saved, and the imported event
 * fires only after a successful save.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Display.Preview;
using SimOs.Core.Display.RenderWorker;
using SimOs.Core.Logging;
using SimOs.Core.Diagnostics;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;

namespace SimOs.Services.Sharing;

/// <summary>
/// Imports a <c>.simosdash</c> package: evaluate, ask about a conflict with a stored dashboard,
/// store the images, save.
/// </summary>
[ServiceRegistration(ServiceType = typeof(IDashboardImportService))]
public sealed class DashboardImportService : IDashboardImportService
{
    /// <summary>The widest the preview is drawn, whatever the dashboard's own size.</summary>
    private const int MaxPreviewWidth = 480;

    /// <summary>
    /// How long each snackbar raised by this service stays visible.
    /// </summary>
    private static readonly TimeSpan SnackbarTimeout = TimeSpan.FromSeconds(4);

    private readonly IDashboardManager _dashboards;
    private readonly DashboardAssetStore _assets;
    private readonly ISharePrompts _prompts;
    private readonly IThreadContextAwareSnackbarService _snackbar;
    private readonly ILoggerAdapter<DashboardImportService> _logger;
    /// <summary>
    /// Optional; when absent, safe mode never blocks an import.
    /// </summary>
    private readonly SafeModeState? _safeMode;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Optional; without it the file import's prompt gets no rendered preview.
    /// </summary>
    private readonly IWorkerSnapshotRenderer? _snapshots;

    /// <summary>Raised once the dashboard has been imported.</summary>
    public event EventHandler<DashboardImportOutcome>? DashboardImported;

    public DashboardImportService(
        IDashboardManager dashboards,
        DashboardAssetStore assets,
        ISharePrompts prompts,
        IThreadContextAwareSnackbarService snackbar,
        ILoggerAdapter<DashboardImportService> logger,
        SafeModeState? safeMode = null,
        TimeProvider? timeProvider = null,
        IWorkerSnapshotRenderer? snapshots = null)
    {
        _dashboards = dashboards;
        _assets = assets;
        _prompts = prompts;
        _snackbar = snackbar;
        _logger = logger;
        _safeMode = safeMode;
        // Falls back to the system clock, so saved layouts are still stamped when no provider is
        // injected.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _snapshots = snapshots;
    }

    /// <summary>Imports the package at the chosen path.</summary>
    /// <remarks>
    /// A file that is too large or cannot be read is refused.
    /// </remarks>
    public async Task<DashboardImportOutcome> ImportFromFileAsync(string path, CancellationToken cancellationToken)
    {
        // Safe mode refuses before the file is even read. This refusal shows a caution snackbar
        // under the safe mode title, not the danger style that Refused would use.
        if (_safeMode?.IsActive == true)
        {
            _logger.LogInformation("Safe mode: the dashboard file {0} was not imported", path);
            _snackbar.Show(ShellStrings.SafeMode_Import_RefusedTitle,
                SharingStrings.Dashboard_SafeMode_Refused, ControlAppearance.Caution, null, SnackbarTimeout);
            return new DashboardImportOutcome(Imported: null, Overwrote: false, Copied: false,
                Message: SharingStrings.Dashboard_SafeMode_Refused) { Refused = true };
        }

        byte[]? file;
        try
        {
            // A null result is taken below as the file exceeding the read cap. Only IO and access
            // errors become a refusal; anything else propagates.
            file = await ShareFileReader.ReadCappedAsync(path, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not read the dashboard file {0}: {1}", path, exception.Message);
            return Refused(SharingStrings.Refusal_Unreadable);
        }

        // The path is passed only for logging. The origin recorded on the saved layout is the
        // literal "file", and announce turns on the snackbars.
        return file is null
            ? Refused(SharingStrings.Dashboard_Refusal_TooLarge)
            : await ImportAsync(file, path, ConfirmAsync,
                "file", announce: true, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<DashboardImportOutcome> ImportFromBytesAsync(ReadOnlyMemory<byte> package,
        Func<DashboardImportEvaluation, ShareImportSummary, ShareImportChoice> choose, string originSource,
        CancellationToken cancellationToken)
    {
        // Argument checks run before the safe mode check, so a bad call throws even when safe mode
        // would refuse.
        ArgumentNullException.ThrowIfNull(choose);
        ArgumentException.ThrowIfNullOrWhiteSpace(originSource);
        cancellationToken.ThrowIfCancellationRequested();

        // Here the refusal is reported only through the returned outcome, with no snackbar.
        if (_safeMode?.IsActive == true)
        {
            _logger.LogInformation("Safe mode: a dashboard from {0} was not imported", originSource);
            return Refused(SharingStrings.Dashboard_SafeMode_Refused, announce: false);
        }

        // Caps the bytes at 16 MiB (16,777,216 bytes). Exactly that length passes, and one byte
        // more is refused before any parsing.
        if (package.Length > 16L * 1024 * 1024)
        {
            return Refused(SharingStrings.Dashboard_Refusal_TooLarge, announce: false);
        }

        // Wraps the synchronous chooser into the async shape ImportAsync expects, ignoring its
        // token. originSource serves both as the log label and as the recorded origin.
        return await ImportAsync(package, originSource, (evaluation, summary, _) =>
            Task.FromResult(choose(evaluation, summary)), originSource,
            announce: false, cancellationToken);
    }

    /// <summary>Checks a <c>.simosdash</c> package, as a picker needs to preview it.</summary>
    public Task<DashboardImportEvaluation> EvaluateAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The stored layouts are copied into a list first, so the lookups made during evaluation
        // see a fixed snapshot rather than the live collection.
        DashboardImportTarget target = BuildTarget([.. _dashboards.AvailableLayouts]);

        // Evaluation runs on the thread pool. The token can stop it from starting but is not
        // passed into Evaluate itself.
        return Task.Run(() => DashboardShare.Evaluate(bytes, target), ct);
    }

    /// <summary>Puts the compatibility warnings in plain words.</summary>
    internal static List<string> DescribeWarnings(DashboardImportEvaluation evaluation)
    {
        List<string> warnings = [];

        // A substitution with no replacement font yields the glyph font warning naming only the
        // source; otherwise both the source and the replacement are named.
        foreach (DashboardFontSubstitution substitution in evaluation.FontSubstitutions)
        {
            warnings.Add(substitution.To is null
                ? string.Format(CultureInfo.CurrentCulture,
                    SharingStrings.Dashboard_Warning_GlyphFontFormat,
                    LedProfileImportService.ForDisplay(substitution.From))
                : string.Format(CultureInfo.CurrentCulture,
                    SharingStrings.Dashboard_Warning_FontFormat,
                    LedProfileImportService.ForDisplay(substitution.From), substitution.To));
        }

        // One warning line for each image the evaluation left out.
        foreach (string image in evaluation.LeftOutImages)
        {
            warnings.Add(string.Format(CultureInfo.CurrentCulture,
                SharingStrings.Dashboard_Warning_ImageLeftOutFormat,
                LedProfileImportService.ForDisplay(image)));
        }

        // Adjusted values are reported as one line with their count, e.g. 3 gives "3" in a single
        // warning, and zero gives no line.
        if (evaluation.AdjustedValues > 0)
        {
            warnings.Add(string.Format(CultureInfo.CurrentCulture,
                SharingStrings.Warning_AdjustedValuesFormat, evaluation.AdjustedValues));
        }

        // Order is fonts, then images, then the count. An evaluation with none of these gives an
        // empty list.
        return warnings;
    }

    /// <summary>
    /// Where the import may land: the stored dashboard with the package's id, and which names are taken.
    /// Snapshotted up front.
    /// </summary>
    private static DashboardImportTarget BuildTarget(List<DashboardLayout> stored)
        => new(id => stored.FirstOrDefault(layout => string.Equals(layout.Id, id, StringComparison.OrdinalIgnoreCase)),
            name => IsNameTaken(stored, name, null));

    /// <summary>
    /// Shared pipeline: evaluate, refuse or summarise, ask the chooser, build the layout, stamp
    /// times and origin, store images then the layout, announce, then raise the event. Refusals and
    /// IO or access failures return a refused outcome; cancellation and other exceptions still
    /// propagate.
    /// </summary>
    private async Task<DashboardImportOutcome> ImportAsync(ReadOnlyMemory<byte> file, string path,
        Func<DashboardImportEvaluation, ShareImportSummary, CancellationToken, Task<ShareImportChoice>> choose,
        string originSource, bool announce, CancellationToken cancellationToken)
    {
        // One snapshot serves the evaluation target, the name checks and the summary, so they all
        // agree on which names are taken.
        List<DashboardLayout> stored = [.. _dashboards.AvailableLayouts];

        DashboardImportTarget target = BuildTarget(stored);

        DashboardImportEvaluation evaluation = await Task.Run(() =>
            DashboardShare.Evaluate(file, target), cancellationToken);

        // A failure is only logged here; the import stops only when no layout was produced.
        if (evaluation.Failure is { } failure)
        {
            _logger.LogWarning("Importing the dashboard file {0} failed: {1}", path, failure);
        }

        // No layout means the package was refused. The detail goes to the log through ForDisplay,
        // and the user sees the sentence from DescribeRefusal.
        if (evaluation.Layout is not { } evaluated)
        {
            _logger.LogInformation("The dashboard file {0} was refused: {1} {2}", path,
                evaluation.Refusal, LedProfileImportService.ForDisplay(evaluation.RefusalDetail));

            return Refused(DescribeRefusal(evaluation), announce);
        }

        // True only when a stored dashboard with this id exists and isn't built in. With no
        // existing dashboard this is false, yet a plain import still goes ahead below.
        bool canOverwrite = evaluation.Existing is { IsBuiltIn: false };

        ShareImportSummary summary = BuildSummary(evaluation, evaluated, stored, canOverwrite);

        // The chooser sees CanOverwrite in the summary, but the switch below enforces it again
        // whatever the chooser returns.
        ShareImportChoice choice = await choose(evaluation, summary, cancellationToken);

        bool overwrote = false;
        bool copied = false;
        DashboardLayout toSave;

        switch (choice)
        {
            // A copy goes through AsNewCopy with the name the user chose and never counts as an
            // overwrite.
            case ShareImportChoice.ImportAsCopy { Name: var name }:
                toSave = DashboardShare.AsNewCopy(evaluated, name);
                copied = true;
                break;

            // Import and Overwrite are treated alike. The guard admits them when no dashboard has
            // the id or the existing one may be overwritten.
            case ShareImportChoice.Overwrite or ShareImportChoice.Import
                when evaluation.Existing is null || canOverwrite:
                toSave = evaluated;

                if (evaluation.Existing is { } returningDashboard)
                {
                    overwrote = true;
                    // Takes the stored dashboard's id, so the saved layout carries the id of the
                    // dashboard it overwrites.
                    toSave = evaluated with { Id = returningDashboard.Id };

                    // If a different stored dashboard already uses the package's name, the
                    // overwritten one keeps its current name. E.g. overwriting "Race" with a
                    // package named "Rally" while another "Rally" exists saves it as "Race".
                    if (IsNameTaken(stored, evaluated.Name, returningDashboard.Id))
                        toSave = toSave with { Name = returningDashboard.Name };
                }

                break;

            // A built-in dashboard with the package's id is never overwritten.
            case ShareImportChoice.Overwrite or ShareImportChoice.Import:
                // Reached only when the guard above failed, which means an existing built-in
                // dashboard, so Existing is non-null here.
                return Refused(string.Format(CultureInfo.CurrentCulture,
                    SharingStrings.Dashboard_Import_ExistsBuiltInFormat, evaluation.Existing!.Name), announce);

            case ShareImportChoice.Cancel:
            default:
                // Cancel and any unrecognised choice end with nothing imported, no message and not
                // marked as refused.
                return new DashboardImportOutcome(Imported: null, Overwrote: false, Copied: false, Message: null);
        }

        // One timestamp feeds the modified time, a new creation time and the origin, so they match
        // exactly.
        DateTimeOffset now = _timeProvider.GetUtcNow();
        // An overwrite keeps the stored creation time. The origin hash falls back to hashing the
        // raw bytes when the evaluation supplies none.
        toSave = DashboardOrigin.Stamp(toSave with
        {
            CreatedAt = overwrote ? evaluation.Existing!.CreatedAt : now,
            ModifiedAt = now,
        }, new DashboardOrigin(originSource, evaluation.PackageSha256 ?? ContentHashes.Sha256Hex(file.Span), now));

        // The images before the layout that references them, so it never points at a gap, and an error
        // in either says the dashboard wasn't imported rather than escaping the command.
        try
        {
            foreach (SharePackageAsset asset in evaluation.Assets)
                await _assets.StoreAsync(asset, cancellationToken);

            // A false return from the save is refused the same way as an IO error.
            if (!await _dashboards.SaveLayoutAsync(toSave, cancellationToken))
                return Refused(SharingStrings.Dashboard_Snackbar_SaveFailed, announce);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; others leave the method.
            _logger.LogWarning("Saving the imported dashboard '{0}' failed: {1}", toSave.Name, exception.Message);
            return Refused(SharingStrings.Dashboard_Snackbar_SaveFailed, announce);
        }

        // A copy is never announced as renamed, since the user picked its name. Otherwise a name
        // the evaluation changed selects the renamed banner.
        bool renamed = !copied && evaluation.RenamedFrom is not null;

        // Overwrite takes precedence over renamed, which takes precedence over the plain banner.
        // Each is formatted with the final saved name.
        string banner = overwrote ? SharingStrings.Snackbar_OverwrittenFormat
            : renamed ? SharingStrings.Snackbar_ImportedRenamedFormat
            : SharingStrings.Snackbar_ImportedFormat;

        string message = string.Format(CultureInfo.CurrentCulture, banner, toSave.Name);

        if (announce)
            Show(message, ControlAppearance.Success);

        DashboardImportOutcome outcome = new(toSave, overwrote, copied, message);
        // Raised for both entry points, whether announced or not, and only after the save
        // succeeded.
        DashboardImported?.Invoke(this, outcome);
        return outcome;
    }

    /// <summary>
    /// Draws the imported dashboard the way it will be shown, with the sample race data.
    /// Null when the dashboard has no size.
    /// </summary>
    private static async Task<BitmapSource?> RenderPreviewAsync(IWorkerSnapshotRenderer snapshots,
        DashboardLayout layout, IReadOnlyList<SharePackageAsset> assets, CancellationToken cancellationToken)
    {
        // A zero or negative size gives no aspect ratio and would divide by zero below.
        if (layout.TargetWidth <= 0 || layout.TargetHeight <= 0)
            return null; // there is no display to keep it in proportion

        // Width is capped at 480 and height scaled in proportion, at least 1. E.g. 1920×720 gives
        // 480 and round(720×480/1920) = 180; 320×240 stays 320×240.
        int width = Math.Min(layout.TargetWidth, MaxPreviewWidth);
        int height = Math.Max(1, (int)Math.Round(layout.TargetHeight * (double)width / layout.TargetWidth));

        // Renders with sample race data and the package's own images, so the preview doesn't
        // depend on what is already stored.
        return await snapshots.RenderAsync(layout, width, height, SampleRaceState.Create(),
            new PackageImageSource(assets), cancellationToken);
    }

    /// <summary>
    /// Names compare case-insensitively, so "Race" and "race" collide. exceptId skips the layout
    /// with that id, letting an overwrite keep its own name.
    /// </summary>
    private static bool IsNameTaken(IEnumerable<DashboardLayout> stored, string name, string? exceptId)
        => stored.Any(layout => !string.Equals(layout.Id, exceptId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(layout.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The package's images by their asset key, so the preview shows what the import will.
    /// One that isn't a valid image is skipped, the layer shows empty.
    /// </summary>
    internal sealed class PackageImageSource : IDashboardImageSource
    {
        /// <summary>
        /// Keyed by asset id, ignoring case; a later asset with the same id replaces the earlier
        /// one.
        /// </summary>
        private readonly Dictionary<string, byte[]> _assets;

        public PackageImageSource(IReadOnlyList<SharePackageAsset> assets)
        {
            _assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            foreach (SharePackageAsset asset in assets)
                _assets[asset.Id] = asset.Bytes;
        }

        public byte[]? ReadComponentImage(string imageKey) => Read(imageKey);

        public byte[]? ReadBackgroundImage(string backgroundImagePath) => Read(backgroundImagePath);

        /// <summary>
        /// A key resolves only when, after trimming, it parses as an asset key, names an asset in
        /// the package and its bytes pass the image check. Any other case gives null.
        /// </summary>
        private byte[]? Read(string key)
            => DashboardAssetKeys.TryGetId(key.Trim(), out string id)
               && _assets.TryGetValue(id, out byte[]? bytes)
               && DashboardImageBytes.IsAcceptable(bytes)
                ? bytes
                : null;
    }

    /// <summary>
    /// Prompt used by file imports: it adds a preview when a renderer is present, then awaits the
    /// user's choice.
    /// </summary>
    private async Task<ShareImportChoice> ConfirmAsync(DashboardImportEvaluation evaluation,
        ShareImportSummary summary, CancellationToken cancellationToken)
    {
        // With a renderer, the preview is drawn before the prompt is shown.
        if (_snapshots is not null && evaluation.Layout is { } layout)
        {
            // OffersPreview is set even when rendering returns null for a dashboard with no size.
            summary = summary with
            {
                OffersPreview = true,
                Preview = await RenderPreviewAsync(_snapshots, layout, evaluation.Assets, cancellationToken),
            };
        }

        // The cancellation token is not passed on to the prompt.
        return await _prompts.ConfirmImportAsync(summary);
    }

    /// <summary>Builds the prompt's summary from the parsed names, which the UI must not read itself.</summary>
    private static ShareImportSummary BuildSummary(DashboardImportEvaluation evaluation,
        DashboardLayout evaluated, List<DashboardLayout> stored, bool canOverwrite)
    {
        List<string> warnings = DescribeWarnings(evaluation);

        // The same snapshot predicate backs the suggested copy name and the prompt's check of a
        // typed name.
        Func<string, bool> isTaken = name => IsNameTaken(stored, name, null);

        // The start of the id, so two dashboards under one name don't look alike.
        string fingerprint = evaluated.Id[..Math.Min(8, evaluated.Id.Length)];

        // The name is shown with up to the first 8 characters of the id, e.g. id "a1b2c3d4e5"
        // shows "a1b2c3d4"; a shorter id is shown whole.
        return new ShareImportSummary(
            Title: SharingStrings.Dashboard_Import_Title,
            Name: string.Format(CultureInfo.CurrentCulture, SharingStrings.Dialog_Import_NameWithIdFormat,
                evaluated.Name, fingerprint),
            Author: LedProfileImportService.ForDisplay(evaluation.ExportedBy),
            Detail: string.Format(CultureInfo.CurrentCulture, SharingStrings.Dashboard_Import_DetailFormat,
                evaluated.TargetWidth, evaluated.TargetHeight, DescribePolicy(evaluated.ResizeMode)),
            WarningLines: warnings,
            ExistingName: evaluation.Existing?.Name,
            SuggestedCopyName: DashboardShare.SuggestName(evaluated.Name, isTaken),
            IsNameTaken: isTaken,
            CanOverwrite: canOverwrite)
        {
            // The prompt receives these format strings for its lines about an existing dashboard
            // and a taken copy name.
            ExistsFormat = SharingStrings.Dashboard_Import_ExistsFormat,
            ExistsCannotOverwriteFormat = SharingStrings.Dashboard_Import_ExistsBuiltInFormat,
            CopyNameTakenMessage = SharingStrings.Dashboard_Import_CopyName_Taken,
        };
    }

    /// <summary>Why a package couldn't be imported, in one sentence saying what the user can do.</summary>
    internal static string DescribeRefusal(DashboardImportEvaluation evaluation) => evaluation.Refusal switch
    {
        DashboardImportRefusal.NotAPackage => SharingStrings.Dashboard_Refusal_NotAPackage,
        DashboardImportRefusal.TooLarge => SharingStrings.Dashboard_Refusal_TooLarge,
        DashboardImportRefusal.NewerVersion => LedProfileImportService.DescribeNewerVersion(evaluation.ExportedBy),
        DashboardImportRefusal.MissingCapability => DescribeMissingCapability(evaluation),
        DashboardImportRefusal.WrongKind => evaluation.RefusalDetail == "LedRules"
            ? SharingStrings.Dashboard_Refusal_WrongKind_LedRules
            : SharingStrings.Dashboard_Refusal_WrongKind_LedProfile,
        DashboardImportRefusal.DependsOnAnother => SharingStrings.Dashboard_Refusal_DependsOnAnother,
        DashboardImportRefusal.RemoteReference => SharingStrings.Dashboard_Refusal_RemoteReference,
        DashboardImportRefusal.UnsupportedImage => SharingStrings.Dashboard_Refusal_UnsupportedImage,
        DashboardImportRefusal.TooComplex => SharingStrings.Dashboard_Refusal_TooComplex,
        _ => SharingStrings.Refusal_Unreadable,
    };

    /// <summary>
    /// Names the missing capability, adding the exporter's version when one can be read from
    /// ExportedBy.
    /// </summary>
    private static string DescribeMissingCapability(DashboardImportEvaluation evaluation)
    {
        string capability = LedProfileImportService.ForDisplay(evaluation.RefusalDetail);
        string? version = LedProfileImportService.ExporterVersion(evaluation.ExportedBy);

        return version is null
            ? string.Format(CultureInfo.CurrentCulture, SharingStrings.Dashboard_Refusal_MissingCapabilityFormat, capability)
            : string.Format(CultureInfo.CurrentCulture,
                SharingStrings.Dashboard_Refusal_MissingCapabilityVersionFormat, capability, version);
    }

    /// <summary>
    /// Any resize mode other than Stretch or Clip is described as Fit.
    /// </summary>
    private static string DescribePolicy(DashboardResizeMode mode) => mode switch
    {
        DashboardResizeMode.Stretch => SharingStrings.Dashboard_Resize_Stretch,
        DashboardResizeMode.Clip => SharingStrings.Dashboard_Resize_Clip,
        _ => SharingStrings.Dashboard_Resize_Fit,
    };

    /// <summary>
    /// Every refusal passes through here. It is shown as a danger snackbar when announce is set,
    /// and is always marked Refused with its message in the outcome.
    /// </summary>
    private DashboardImportOutcome Refused(string message, bool announce = true)
    {
        if (announce)
            Show(message, ControlAppearance.Danger);

        return new DashboardImportOutcome(Imported: null, Overwrote: false, Copied: false, Message: message)
        {
            Refused = true,
        };
    }

    /// <summary>
    /// All snackbars from this service share the import title and the 4-second timeout.
    /// </summary>
    private void Show(string message, ControlAppearance appearance)
        => _snackbar.Show(SharingStrings.Dashboard_Import_Title, message, appearance,
            null, SnackbarTimeout);
}
