/*
 * Backs the library panel, which has two modes. In Items mode it builds a tree of rows from each
 * content kind's ListItems and lets the user export the checked ones. In Import mode it hands
 * paths to a fresh import session, and that session's tree replaces the shown one until the list
 * is confirmed or left. BeginImport creates the session, ConfirmImportAsync runs it, and
 * LeaveImport drops it and reads the items again. Licence reads and export checks run in the
 * background; the load counter and the _exportChecked set make stale results be dropped. Store and
 * preview events are posted to the captured synchronization context before they touch bound state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Resources.Strings;
using SimOs.Services.Account;
using SimOs.Services.Catalog;
using SimOs.Services.Library;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Catalog;
using SimOs.Values;

namespace SimOs.ViewModels.Library;

/// <summary>
/// Lists everything on this machine and imports more into it. In <see cref="LibraryItemsMode.Items"/>
/// it reads what is already on disk; in <see cref="LibraryItemsMode.Import"/> it evaluates submitted
/// paths without writing.
/// </summary>
public sealed partial class LibraryItemsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The kinds are read in order; LoadItems passes each kind's index to its rows, and
    /// BuildImportExtensions takes the picker extensions from the installable ones.
    /// </summary>
    private readonly IReadOnlyList<ILibraryContentKind> _kinds;
    /// <summary>
    /// Called only by BeginImport, and only when no session exists, so each import list gets its
    /// own session.
    /// </summary>
    private readonly Func<ILibraryImportSession> _createSession;

    private readonly LibraryExportSession _exporter;
    private readonly LibraryPreviewService _previews;

    private readonly ISharePrompts _prompts;
    private readonly ILedProfileImportService? _ledImports;
    private readonly IDashboardImportService? _dashboardImports;
    private readonly ICatalogUpdateService? _updates;
    private readonly CatalogNavigationViewModel? _catalogNavigation;
    /// <summary>
    /// Called by ReadLicensesAsync with no cancellation; its result, possibly null, goes to
    /// LibraryLicenses.IsOwn.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _signedInHandle;
    private readonly LibraryItemActions _actions;
    /// <summary>
    /// Post runs handlers inline when this is null or already current, and queues them otherwise;
    /// the public constructor passes a context bound to the application dispatcher.
    /// </summary>
    private readonly SynchronizationContext? _context;
    private readonly ILoggerAdapter<LibraryItemsViewModel>? _logger;

    /// <summary>
    /// Set by BeginImport and cleared by DropSession; the setters for row rules and rule-set
    /// targets do nothing while it is null.
    /// </summary>
    private ILibraryImportSession? _session;
    /// <summary>
    /// The tree last built by LoadItems. Export-check results are written here even after the shown
    /// Tree has been swapped for an import tree. It stays unset until the first LoadItems.
    /// </summary>
    private LibraryTree _itemsTree = null!;
    /// <summary>
    /// Cancels the running import or export; it is set only for the duration of that await and
    /// cleared in a finally.
    /// </summary>
    private Action? _cancelRun;
    /// <summary>
    /// Built from DeviceFilter and applied to the tree only in Import mode; in Items mode,
    /// LoadItems leaves out the rows that do not fit instead.
    /// </summary>
    private Func<LibraryGroupKey, bool>? _deviceMatch;
    /// <summary>
    /// Keyed by row reference, and cleared in LeaveImport. They mirror what was sent to the
    /// session, so the detail getters can read the choice back.
    /// </summary>
    private readonly Dictionary<LibraryRow, LibraryClashRule> _rowRules = new();
    private readonly Dictionary<LibraryRow, Guid> _ruleTargets = new();

    // Checked items whose export has been or is being checked, and those still waiting for it.
    private readonly HashSet<LibraryRow> _exportChecked = new();
    /// <summary>
    /// A row is queued only the first time it enters _exportChecked, so each row is checked at most
    /// once per load.
    /// </summary>
    private readonly Queue<LibraryRow> _exportQueue = new();
    /// <summary>
    /// True while CheckExportsAsync drains the queue; QueueExportChecks starts a new drain only
    /// when this is false, so at most one loop runs at a time.
    /// </summary>
    private bool _checkingExports;

    // Keeps a chip selection from re-entering the status filter.
    private bool _syncingSelection;

    // The items are read again when stale; a licence read from an older load does not apply.
    private bool _itemsStale = true;
    /// <summary>
    /// Incremented by each LoadItems. ReadLicensesAsync compares the number it captured and drops
    /// its result if another load has started since.
    /// </summary>
    private int _itemsLoad;

    /// <summary>Completes when the current content checks have run.</summary>
    internal Task ExportChecks { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Completes once the current items have been read and their ownership applied.
    /// Tests await this instead of polling.
    /// </summary>
    internal Task ItemsLoaded { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Completes once the catalog has been asked whether it is open, so a Show in catalog already
    /// clicked has an answer behind it. Tests await this.
    /// </summary>
    internal Task CatalogRefresh { get; private set; } = Task.CompletedTask;

    /// <summary>The container's constructor. The kinds follow the Sharing switch; each import gets a fresh
    /// session; the signed-in handle comes from the catalog, or the cached one.</summary>
    public LibraryItemsViewModel(
        LibraryContentKinds kinds,
        IServiceProvider services,
        LibraryExportSession exporter,
        LibraryPreviewService previews,
        ISharePrompts prompts,
        LibraryItemActions actions,
        ILedProfileImportService ledImports,
        IDashboardImportService dashboardImports,
        ICatalogUpdateService updates,
        ICatalogApiClient catalogClient,
        AccountHandleCache handleCache,
        CatalogNavigationViewModel catalogNavigation,
        ILoggerAdapter<LibraryItemsViewModel> logger)
        : this(
            kinds.Live,
            () => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ILibraryImportSession>(services),
            exporter,
            previews,
            prompts,
            actions,
            ledImports,
            dashboardImports,
            updates,
            cancellationToken => LibraryLicenses.SignedInHandleAsync(catalogClient, handleCache, cancellationToken),
            new System.Windows.Threading.DispatcherSynchronizationContext(Application.Current.Dispatcher),
            logger,
            catalogNavigation)
    {
    }

    /// <summary>
    /// Stores the dependencies, builds the chips and clash-rule options, creates an empty tree and
    /// subscribes to navigation, preview and store events; Dispose removes those subscriptions. No
    /// items are read here; because _itemsStale starts true, the first ShowItems reads them.
    /// </summary>
    internal LibraryItemsViewModel(
        IReadOnlyList<ILibraryContentKind> kinds,
        Func<ILibraryImportSession> createSession,
        LibraryExportSession exporter,
        LibraryPreviewService previews,
        ISharePrompts prompts,
        LibraryItemActions actions,
        ILedProfileImportService? ledImports,
        IDashboardImportService? dashboardImports,
        ICatalogUpdateService? updates,
        Func<CancellationToken, Task<string?>> signedInHandle,
        SynchronizationContext context,
        ILoggerAdapter<LibraryItemsViewModel>? logger = null,
        CatalogNavigationViewModel? catalogNavigation = null)
    {
        _catalogNavigation = catalogNavigation;
        if (_catalogNavigation is not null)
        {
            _catalogNavigation.PropertyChanged += OnCatalogNavigationChanged;
        }
        _logger = logger;
        _kinds = kinds;
        _createSession = createSession;
        _exporter = exporter;
        _previews = previews;
        _prompts = prompts;
        _actions = actions;
        _ledImports = ledImports;
        _dashboardImports = dashboardImports;
        _updates = updates;
        _signedInHandle = signedInHandle;
        _context = context;

        // Chips[0] is the All chip, with no status; RaiseCounts writes the total into index 0, so
        // it must stay first. No chip exists for NeedsChoice; those rows count only toward All.
        Chips = new[]
        {
            new LibraryFilterChip(null, SharingStrings.Library_Chip_All, SelectChip) { IsSelected = true },
            new LibraryFilterChip(LibraryStatus.New, SharingStrings.Library_Status_New, SelectChip),
            new LibraryFilterChip(LibraryStatus.AlreadyHave, SharingStrings.Library_Status_Have, SelectChip),
            new LibraryFilterChip(LibraryStatus.Replaces, SharingStrings.Library_Status_Replaces, SelectChip),
            new LibraryFilterChip(LibraryStatus.CannotImport, SharingStrings.Library_Status_CannotImport, SelectChip),
        };

        ClashRules = new[]
        {
            new LibraryOption<LibraryClashRule>(LibraryClashRule.KeepBoth, SharingStrings.Library_ClashRule_KeepBoth),
            new LibraryOption<LibraryClashRule>(LibraryClashRule.Replace, SharingStrings.Library_ClashRule_Replace),
            new LibraryOption<LibraryClashRule>(LibraryClashRule.Skip, SharingStrings.Library_ClashRule_Skip),
        };

        Tree = new LibraryTree();
        Tree.Rows.CollectionChanged += OnRowsChanged;
        _previews.PreviewReady += OnPreviewReady;
        if (_ledImports != null)
        {
            _ledImports.ProfileImported += OnStoreChanged;
        }
        if (_dashboardImports != null)
        {
            _dashboardImports.DashboardImported += OnStoreChanged;
        }
        if (_updates != null)
        {
            _updates.UpdatesChanged += OnStoreChanged;
        }
    }

    public IReadOnlyList<LibraryFilterChip> Chips { get; }

    public IReadOnlyList<LibraryOption<LibraryClashRule>> ClashRules { get; }

    /// <summary>
    /// Only BeginImport and LeaveImport set this.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImportMode), nameof(IsItemsMode), nameof(IsCancelVisible))]
    public partial LibraryItemsMode Mode { get; private set; } = LibraryItemsMode.Items;

    public bool IsImportMode => Mode == LibraryItemsMode.Import;
    public bool IsItemsMode => Mode == LibraryItemsMode.Items;
    public bool IsCancelVisible => IsImportMode || IsBusy;

    [ObservableProperty]
    public partial LibraryTree Tree { get; private set; }

    [ObservableProperty]
    public partial LibraryStatus? StatusFilter { get; set; }

    /// <summary>
    /// The chips mirror the filter: setting New selects the New chip and clears the others, and
    /// null selects All. The tree is then filtered again.
    /// </summary>
    partial void OnStatusFilterChanged(LibraryStatus? value)
    {
        foreach (var chip in Chips)
        {
            chip.IsSelected = chip.Status == value;
        }

        ApplyFilter();
    }

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(HasDetails),
        nameof(DetailTitle),
        nameof(DetailMeta),
        nameof(DetailLicense),
        nameof(DetailSource),
        nameof(DetailReason))]
    [NotifyPropertyChangedFor(
        nameof(DetailWarnings),
        nameof(IsRuleSetChoice),
        nameof(ChoiceTargets),
        nameof(SelectedChoiceTarget),
        nameof(IsRowRuleChoice),
        nameof(RowClashRule))]
    [NotifyPropertyChangedFor(nameof(CanShowFile), nameof(CanPublish), nameof(CanDelete))]
    public partial LibraryRow? SelectedRow { get; set; }

    /// <summary>
    /// Cancels the preview still pending for the old row and clears the shown one. Only item rows
    /// get a preview, which comes back through OnPreviewReady and is kept only if that row is still
    /// selected.
    /// </summary>
    partial void OnSelectedRowChanged(LibraryRow? oldValue, LibraryRow? newValue)
    {
        if (oldValue is not null)
        {
            _previews.Cancel(oldValue);
        }

        SelectedPreview = null;
        if (newValue is { Kind: LibraryRowKind.Item })
        {
            _previews.Request(newValue, 0);
        }
    }

    [ObservableProperty]
    public partial BitmapSource? SelectedPreview { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RowClashRule))]
    public partial LibraryClashRule ClashRule { get; set; } = LibraryClashRule.KeepBoth;

    /// <summary>
    /// With no session yet, BeginImport copies this value into the session when it creates one.
    /// Rows given their own rule through RowClashRule keep it.
    /// </summary>
    partial void OnClashRuleChanged(LibraryClashRule value)
    {
        if (_session is not null)
        {
            _session.ClashRule = value;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCancelVisible))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmImportCommand), nameof(ExportCommand), nameof(ImportFilesCommand), nameof(ImportFolderCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    public partial int Progress { get; private set; }

    [ObservableProperty]
    public partial int ProgressMaximum { get; private set; }

    [ObservableProperty]
    public partial string? DeviceFilter { get; set; }

    partial void OnDeviceFilterChanged(string? value)
    {
        // A null device clears the predicate, so every group shows again.
        _deviceMatch = value is null ? null : group => FitsDevice(group, value);

        // The checked items follow the device, so the on-device rows are read again.
        _itemsStale = true;
        // In Items mode the list is read again, since LoadItems applies DeviceFilter itself; in
        // Import mode only the tree filter changes.
        if (Mode == LibraryItemsMode.Items)
        {
            LoadItems();
        }
        else
        {
            ApplyFilter();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSummary))]
    public partial string? Summary { get; private set; }

    [ObservableProperty]
    public partial string? SummaryDetail { get; private set; }

    /// <summary>
    /// Writing false runs the dismiss command; writing true does nothing, since a summary comes
    /// only from an import, an export or a delete.
    /// </summary>
    public bool HasSummary
    {
        get => Summary is not null;
        set
        {
            if (!value)
            {
                DismissSummaryCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// The tree raises no change for these; RaiseCounts raises them after every check, filter or
    /// tree change.
    /// </summary>
    public int SelectedCount => Tree.SelectedCount;
    public string SelectedText => string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_SelectedFormat, SelectedCount);
    public string ImportText => string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_ImportFormat, SelectedCount);
    public string ExportText => string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_ExportFormat, SelectedCount);
    public bool IsEmpty => Tree.Rows.Count == 0;

    public bool HasDetails => SelectedRow is { Kind: LibraryRowKind.Item };

    public string? DetailTitle => HasDetails ? SelectedRow!.Title : null;
    public string? DetailMeta => HasDetails ? DescribeMeta(SelectedRow!) : null;

    public string? DetailLicense
    {
        get
        {
            var license = (SelectedRow?.Payload as LibraryItem)?.License;
            return license is null ? null : CatalogItemDetailViewModel.DescribeLicense(license);
        }
    }

    public string? DetailSource => (SelectedRow?.Payload as LibraryCandidate)?.SourcePath;

    /// <summary>
    /// A candidate gives a reason only when it cannot be imported. An item gives its ExportRefusal,
    /// which LoadItems sets for a blocking licence and CheckExportsAsync sets for a refused export.
    /// </summary>
    public string? DetailReason => SelectedRow?.Payload switch
    {
        LibraryCandidate candidate when candidate.Status == LibraryStatus.CannotImport => candidate.Reason,
        LibraryItem item => item.ExportRefusal,
        _ => null,
    };

    public IReadOnlyList<string> DetailWarnings => SelectedRow?.Payload switch
    {
        LibraryCandidate candidate => candidate.Warnings,
        LibraryItem item => item.ExportWarnings,
        _ => Array.Empty<string>(),
    };

    // A row that needs its target chosen before it can be imported.
    public bool IsRuleSetChoice => SelectedRow is { Status: LibraryStatus.NeedsChoice } && IsImportMode;

    public IReadOnlyList<LibraryChoiceTarget> ChoiceTargets =>
        SelectedRow?.Payload is LibraryCandidate candidate
            ? candidate.Kind.ChoiceTargets(candidate)
            : Array.Empty<LibraryChoiceTarget>();

    /// <summary>
    /// The getter looks up the stored target id among the current ChoiceTargets and gives null when
    /// no id is stored or no target matches. The setter does nothing without a row, a value or a
    /// session. Otherwise it tells the session, records the id, and shows the target's name in the
    /// row's Choice.
    /// </summary>
    public LibraryChoiceTarget? SelectedChoiceTarget
    {
        get =>
            SelectedRow is not null && _ruleTargets.TryGetValue(SelectedRow, out Guid target)
                ? ChoiceTargets.FirstOrDefault(t => t.Id == target)
                : null;
        set
        {
            var row = SelectedRow;
            if (row is null || value is null || _session is null)
            {
                return;
            }

            _session.SetRuleSetTarget(row, value.Id);
            _ruleTargets[row] = value.Id;
            row.Choice = value.Name;
            OnPropertyChanged(nameof(SelectedChoiceTarget));
        }
    }

    // Setting it gives this row its own clash rule, independent of the panel-level rule.
    public bool IsRowRuleChoice => SelectedRow is { Status: LibraryStatus.Replaces } && IsImportMode;

    /// <summary>
    /// Falls back to the panel-level ClashRule until this row is given its own, which is why
    /// changing ClashRule also raises this property.
    /// </summary>
    public LibraryClashRule RowClashRule
    {
        get => SelectedRow is not null && _rowRules.TryGetValue(SelectedRow, out var rule) ? rule : ClashRule;
        set
        {
            var row = SelectedRow;
            if (row is null || _session is null)
            {
                return;
            }

            _session.SetRowRule(row, value);
            _rowRules[row] = value;
            OnPropertyChanged(nameof(RowClashRule));
        }
    }

    /// <summary>
    /// Without catalog navigation, publishing is not held back by the catalog; publish and delete
    /// are offered only in Items mode.
    /// </summary>
    public bool CanShowFile => HasDetails && _actions.CanShowFile(SelectedRow!.Payload);
    public bool CanPublish => HasDetails
        && IsItemsMode
        && (_catalogNavigation?.CanPublish ?? true)
        && _actions.CanPublish(SelectedRow!.Payload);
    public bool CanDelete => HasDetails && IsItemsMode && _actions.CanDelete(SelectedRow!.Payload);

    /// <summary>
    /// Shows the items on this machine, reading them again when stale, and asks whether the
    /// catalog is open.
    /// </summary>
    public void ShowItems()
    {
        // The catalog check is started and left running; CatalogRefresh lets a caller await it.
        // The list is read again only in Items mode and only when stale: after a device change, a
        // delete, a store change or leaving an import.
        DismissSummary();

        CatalogRefresh = RefreshCatalogAvailabilityAsync();

        if (Mode == LibraryItemsMode.Items && _itemsStale)
        {
            LoadItems();
        }
    }

    /// <summary>
    /// Asks the catalog whether it is open, so <c>Show in catalog</c> reads the answer instead
    /// of navigating to a page that is not there. A failure is logged.
    /// </summary>
    private async Task RefreshCatalogAvailabilityAsync()
    {
        // With no catalog navigation, there is nothing to ask, and CatalogRefresh completes at
        // once.
        if (_catalogNavigation is null)
        {
            return;
        }

        try
        {
            await _catalogNavigation.RefreshAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger?.LogWarning("Could not read whether the catalog is open: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Only CanPublish depends on the navigation model, so only that change is forwarded.
    /// </summary>
    private void OnCatalogNavigationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CatalogNavigationViewModel.CanPublish))
        {
            OnPropertyChanged(nameof(CanPublish));
        }
    }

    /// <summary>
    /// Any running import is cancelled before LeaveImport drops its session. LeaveImport reads the
    /// items itself, so the ShowItems that follows finds them fresh and does not read them again.
    /// </summary>
    public void ReturnToItems()
    {
        if (Mode == LibraryItemsMode.Import)
        {
            _cancelRun?.Invoke();
            LeaveImport();
        }

        ShowItems();
    }

    /// <summary>
    /// Adds paths to the import list, opening the list if it is not already open. Files picked,
    /// a folder, and a drag all come here: the list is the same whatever brought the paths in.
    /// Nothing is written until the list is confirmed.
    /// </summary>
    public void BeginImport(IEnumerable<string> paths)
    {
        // The paths are materialized once, because they are both counted and passed on.
        ArgumentNullException.ThrowIfNull(paths);
        string[] arriving = paths.ToArray();

        // The first call creates the session. If paths were given and none were added, the session
        // is discarded and the mode stays as it was. A call with no paths opens an empty list.
        if (_session is null)
        {
            ILibraryImportSession session = _createSession();
            if (arriving.Length > 0 && !session.AddPaths(arriving))
            {
                // Nothing was added, and there is no list to show.
                return;
            }

            _session = session;
            _session.ClashRule = ClashRule;
            _session.RowsAdded += OnSessionUpdated;
            _session.EvaluationCompleted += OnSessionUpdated;
            // Export checks, the summary and the filters are reset for the new list. Mode is set
            // before SetTree, because SetTree applies the status and device filters only in Import
            // mode.
            _exportQueue.Clear();
            _exportChecked.Clear();
            Summary = null;
            SummaryDetail = null;
            StatusFilter = null;
            SearchText = string.Empty;
            Mode = LibraryItemsMode.Import;
            SetTree(_session.Tree);
        }
        else if (arriving.Length > 0)
        {
            _session.AddPaths(arriving);
        }

        // Whether the import can be confirmed depends on the session and its rows, which may have
        // just changed.
        ConfirmImportCommand.NotifyCanExecuteChanged();
    }


    /// <summary>
    /// Unsubscribes from every event source, cancels any running import or export, and drops the
    /// session, which also cancels it.
    /// </summary>
    public void Dispose()
    {
        _previews.PreviewReady -= OnPreviewReady;
        if (_catalogNavigation is not null)
        {
            _catalogNavigation.PropertyChanged -= OnCatalogNavigationChanged;
        }
        if (_ledImports != null)
        {
            _ledImports.ProfileImported -= OnStoreChanged;
        }
        if (_dashboardImports != null)
        {
            _dashboardImports.DashboardImported -= OnStoreChanged;
        }
        if (_updates != null)
        {
            _updates.UpdatesChanged -= OnStoreChanged;
        }
        _cancelRun?.Invoke();
        DropSession();
    }

    /// <summary>
    /// Joins the category, the group's name, a credit and an update note with " · ". A candidate's
    /// author is used as the credit; for an item, a formatted handle wins over its author. An item
    /// with a handle and an update gives four parts; a row with neither credit nor update gives
    /// two.
    /// </summary>
    private static string DescribeMeta(LibraryRow row)
    {
        var parts = new List<string> { row.Category, row.Group.DisplayName };

        string? credit = row.Payload switch
        {
            LibraryCandidate candidate when candidate.Author is not null => candidate.Author,
            LibraryItem { Handle: { } handle } => string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_Details_HandleFormat, handle),
            LibraryItem { Author: { } author } => author,
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(credit))
        {
            parts.Add(credit);
        }

        if (row.Payload is LibraryItem { HasUpdate: true })
        {
            parts.Add(SharingStrings.Library_Details_UpdateAvailable);
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A group fits when its id equals the device, ignoring case. Otherwise the device is matched
    /// against each wheel's LedMapKey: the "all-wheels" group fits if any wheel matches, and
    /// "dashboards" fits if a matching wheel supports a dashboard. For a device matching one wheel
    /// without dashboard support, "all-wheels" fits and "dashboards" does not. Every other group id
    /// does not fit.
    /// </summary>
    private static bool FitsDevice(LibraryGroupKey group, string device)
    {
        if (string.Equals(group.Id, device, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        Wheel[] wheels = Constants.WheelVersions
            .Where(w => string.Equals(w.LedMapKey, device, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return group.Id switch
        {
            "all-wheels" => wheels.Length > 0,
            "dashboards" => wheels.Any(w => w.SupportsDashboard),
            _ => false,
        };
    }

    /// <summary>
    /// Formats each name and reason as one line and joins them with newlines; the summary details
    /// are built from this.
    /// </summary>
    private static string Lines(IEnumerable<(string Name, string Reason)> entries) =>
        string.Join(
            Environment.NewLine,
            entries.Select(entry => string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_SummaryLineFormat, entry.Name, entry.Reason)));

    [RelayCommand(CanExecute = nameof(CanAddFiles))]
    private void ImportFiles()
    {
        // A cancelled or empty pick leaves the panel as it is.
        IReadOnlyList<string> paths = _prompts.PickImportFiles(BuildImportExtensions(_kinds));
        if (paths.Count > 0)
        {
            BeginImport(paths);
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddFiles))]
    private void ImportFolder()
    {
        string? folder = _prompts.PickImportFolder();
        if (folder is not null)
        {
            BeginImport(new[] { folder });
        }
    }

    /// <summary>
    /// The file filter the import dialog offers, built from the installable kinds so it follows
    /// whatever the registry holds, with <c>.json</c> last. Import installs into the app:
    /// export-only kinds show in the list but do not belong in the picker.
    /// </summary>
    private static IReadOnlyList<string> BuildImportExtensions(IReadOnlyList<ILibraryContentKind> kinds)
    {
        // Duplicates are removed ignoring case, and the first spelling is kept. OrderBy on a bool
        // puts false first and keeps the order otherwise, so .json moves to the end. For kinds
        // offering [.a, .JSON] and [.json, .b], the result is .a, .b, .JSON.
        var extensions = new List<string>();
        extensions.AddRange(
            kinds
                .Where(kind => kind.IsInstallable)
                .SelectMany(kind => kind.Extensions)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(extension => string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase)));
        return extensions;
    }

    private bool CanAddFiles() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirmImport))]
    private async Task ConfirmImportAsync()
    {
        // The session is held locally so that, after the await, it can be compared with _session
        // to see whether the list was left.
        if (_session is not { } session)
        {
            return;
        }

        using CancellationTokenSource run = new();
        try
        {
            // The Cancel command and ReturnToItems reach the token through this.
            _cancelRun = run.Cancel;
            IsBusy = true;
            Progress = 0;
            // The progress range is the number of rows checked when the run starts.
            ProgressMaximum = SelectedCount;

            LibraryImportSummary summary;
            try
            {
                summary = await session.ImportAsync(new InlineProgress(handled => Progress = handled), run.Token);
            }
            finally
            {
                // Reset in an inner finally, so the busy state clears even when ImportAsync
                // throws; such an exception then leaves the method without a summary.
                _cancelRun = null;
                IsBusy = false;
            }

            // The import was left meanwhile: only the items list needs reading again.
            if (!ReferenceEquals(session, _session))
            {
                // OnStoreChanged does not read the items while busy, so a store change during the
                // run leaves them stale; they are read here instead.
                if (_itemsStale && Mode == LibraryItemsMode.Items)
                {
                    LoadItems();
                }

                return;
            }

            // The list stays open while rows are still being evaluated or remain to import.
            // Otherwise LeaveImport switches to the items, which are read again.
            if (session.IsEvaluating || summary.Remaining > 0)
            {
                // Rows remain to import, so the list stays.
                RaiseCounts();
            }
            else
            {
                LeaveImport();
            }

            Summary = string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_ImportSummaryFormat, summary.Installed, summary.NotInstalled.Count);
            // The details list the rows that were not installed, then the copies.
            SummaryDetail = summary.NotInstalled.Count + summary.Copies.Count > 0
                ? Lines(summary.NotInstalled.Concat(summary.Copies))
                : null;
        }
        finally
        {
            run.Dispose();
        }
    }

    private bool CanConfirmImport() =>
        !IsBusy
        && IsImportMode
        && SelectedCount > 0
        && _session is { IsEvaluating: false };

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        // Only item payloads are exported; each checked row's payload is included as it stands.
        LibraryItem[] chosen = Tree.CheckedItems()
            .Select(row => row.Payload)
            .OfType<LibraryItem>()
            .ToArray();
        if (chosen.Length == 0)
        {
            return;
        }

        // A cancelled folder pick ends the export before any busy state is set.
        if (_prompts.PickExportFolder() is not { } folder)
        {
            return;
        }

        using CancellationTokenSource run = new();
        try
        {
            _cancelRun = run.Cancel;
            IsBusy = true;
            Progress = 0;
            ProgressMaximum = chosen.Length;

            LibraryExportSummary summary;
            try
            {
                summary = await _exporter.ExportAsync(chosen, folder, new InlineProgress(handled => Progress = handled), run.Token);
            }
            finally
            {
                _cancelRun = null;
                IsBusy = false;
            }

            // The summary shows how many files were written and how many were skipped; the details
            // list each skipped item.
            Summary = string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_ExportSummaryFormat, summary.Written, summary.Skipped.Count);
            SummaryDetail = summary.Skipped.Count > 0 ? Lines(summary.Skipped) : null;
        }
        finally
        {
            run.Dispose();
        }
    }

    private bool CanExport() => !IsBusy && IsItemsMode && SelectedCount > 0;

    [RelayCommand]
    private void Cancel()
    {
        // While a run is busy this only cancels it, and the list stays open; when idle in Import
        // mode it leaves the list; in Items mode, with nothing running, it does nothing.
        if (IsBusy)
        {
            _cancelRun?.Invoke();
        }
        else if (IsImportMode)
        {
            LeaveImport();
        }
    }

    [RelayCommand]
    private void Toggle(LibraryRow? row)
    {
        if (row is not { CanCheck: true })
        {
            return;
        }

        // A null IsChecked counts as unchecked, so toggling such a row checks it.
        Tree.SetChecked(row, !(row.IsChecked ?? false));
        RaiseCounts();

        // Checking a row that needs a choice selects it, so its options show.
        if (IsImportMode && row is { Kind: LibraryRowKind.Item, Status: LibraryStatus.NeedsChoice } && row.IsChecked == true)
        {
            SelectedRow = row;
        }

        // Newly checked items get their export checked.
        if (IsItemsMode)
        {
            QueueExportChecks();
        }
    }

    [RelayCommand]
    private void Expand(LibraryRow? row)
    {
        // Item rows have nothing to expand. The selection is saved first because expanding or
        // collapsing changes the rows, and it is restored if that row is still listed.
        if (row is null || row.Kind == LibraryRowKind.Item)
        {
            return;
        }

        LibraryRow? selected = SelectedRow;
        Tree.SetExpanded(row, !row.IsExpanded);
        KeepSelection(selected);
    }

    [RelayCommand]
    private Task ShowFileAsync()
    {
        LibraryRow? row = SelectedRow;
        return row is null ? Task.CompletedTask : _actions.ShowFileAsync(row.Payload);
    }

    [RelayCommand]
    private Task PublishAsync()
    {
        LibraryRow? row = SelectedRow;
        return row is null ? Task.CompletedTask : _actions.PublishAsync(row.Payload);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedRow is not { } row)
        {
            return;
        }

        // Results other than Deleted and UnsavedEdits change nothing. The row's title is read from
        // the row captured before the list is read again.
        switch (await _actions.DeleteAsync(row.Payload))
        {
            case LibraryDeleteResult.Deleted:
                // The items are read again after a delete.
                _itemsStale = true;
                LoadItems();
                Summary = string.Format(CultureInfo.CurrentCulture, DeviceLedStrings.Snackbar_ProfileDeleted, row.Title);
                SummaryDetail = null;
                break;
            case LibraryDeleteResult.UnsavedEdits:
                Summary = string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_RuleSet_UnsavedEditsFormat, row.Title);
                SummaryDetail = null;
                break;
        }
    }

    [RelayCommand]
    private void DismissSummary()
    {
        Summary = null;
        SummaryDetail = null;
    }

    private void SelectChip(LibraryFilterChip chip)
    {
        // Returns at once if a chip selection is already being applied, so nested calls made while
        // StatusFilter is written stop here.
        if (_syncingSelection)
        {
            return;
        }

        _syncingSelection = true;
        try
        {
            StatusFilter = chip.Status;
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    private void ApplyFilter()
    {
        LibraryRow? selected = SelectedRow;
        // The status filter and the device predicate apply only in Import mode; the search text
        // applies in both modes.
        Tree.SetFilter(
            IsImportMode ? StatusFilter : null,
            SearchText,
            IsImportMode ? _deviceMatch : null);
        KeepSelection(selected);
        RaiseCounts();
    }

    private void KeepSelection(LibraryRow? selected)
    {
        // The selection is restored only if it changed and the row is still in Rows; otherwise
        // SelectedRow stays as the tree change left it.
        if (selected is not null && !ReferenceEquals(SelectedRow, selected) && Tree.Rows.Contains(selected))
        {
            SelectedRow = selected;
        }
    }

    private void SetTree(LibraryTree tree)
    {
        // The old tree is unhooked so it stops raising IsEmpty. Clearing the selection before the
        // swap cancels the old row's preview.
        Tree.Rows.CollectionChanged -= OnRowsChanged;
        SelectedRow = null;
        Tree = tree;
        Tree.Rows.CollectionChanged += OnRowsChanged;
        Tree.SetFilter(
            IsImportMode ? StatusFilter : null,
            SearchText,
            IsImportMode ? _deviceMatch : null);
        RaiseCounts();
        OnPropertyChanged(nameof(IsEmpty));
        // These depend on Mode or the tree as well as on the selection, so they are raised here;
        // clearing SelectedRow raises them only when the selection actually changes.
        OnPropertyChanged(nameof(IsRuleSetChoice));
        OnPropertyChanged(nameof(IsRowRuleChoice));
        OnPropertyChanged(nameof(CanPublish));
        OnPropertyChanged(nameof(CanDelete));
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedText));
        OnPropertyChanged(nameof(ImportText));
        OnPropertyChanged(nameof(ExportText));

        // All counts the four status chips plus NeedsChoice: New 3, AlreadyHave 2, Replaces 1,
        // CannotImport 0 and NeedsChoice 4 make All 10.
        int total = 0;
        foreach (LibraryFilterChip chip in Chips.Where(chip => chip.Status is not null))
        {
            chip.Count = Tree.StatusCounts[chip.Status!.Value];
            total += chip.Count;
        }

        Chips[0].Count = total + Tree.StatusCounts[LibraryStatus.NeedsChoice];

        ConfirmImportCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
    }

    private void LeaveImport()
    {
        // The session is dropped and the per-row choices are cleared before Mode changes. The
        // items are then read again, because a finished import may have changed them.
        DropSession();
        _rowRules.Clear();
        _ruleTargets.Clear();
        Mode = LibraryItemsMode.Items;
        _itemsStale = true;
        LoadItems();
    }

    private void DropSession()
    {
        if (_session is not { } session)
        {
            return;
        }

        // Handlers are removed before Cancel, so nothing the session raises afterwards reaches
        // this model.
        session.RowsAdded -= OnSessionUpdated;
        session.EvaluationCompleted -= OnSessionUpdated;
        session.Cancel();
        _session = null;
    }

    private void LoadItems()
    {
        // Cleared first, so a caller that checks staleness after this load does not read the items
        // again.
        _itemsStale = false;

        // The checked and selected items are found again by kind and id.
        var previouslyChecked = new Dictionary<(ILibraryContentKind Kind, string Id), bool>();
        (ILibraryContentKind Kind, string Id)? selectedItem = null;
        // Checks and selection are remembered only in Items mode, since an import tree holds
        // candidates. Rows are new objects on each load, so they are matched by kind and id.
        if (Mode == LibraryItemsMode.Items)
        {
            foreach (LibraryRow row in Tree.CheckedItems())
            {
                if (row.Payload is LibraryItem item)
                {
                    previouslyChecked[(item.Kind, item.Id)] = true;
                }
            }

            if (SelectedRow?.Payload is LibraryItem selected)
            {
                selectedItem = (selected.Kind, selected.Id);
            }
        }

        // A check still in flight finds its row missing from _exportChecked and drops its result.
        // Because _checkingExports is still true, that loop also picks up the rows queued at the
        // end of this load.
        _exportChecked.Clear();
        _exportQueue.Clear();

        var rows = new List<LibraryRow>();
        var licensed = new List<LibraryRow>();
        for (int index = 0; index < _kinds.Count; index++)
        {
            foreach (LibraryItem item in _kinds[index].ListItems())
            {
                string? device = DeviceFilter;
                if (device is not null && !FitsDevice(item.Group, device))
                {
                    continue;
                }

                // Only items that are not the user's own and whose licence blocks export start as
                // CannotImport, with the licence refusal as their reason; every other item starts
                // as AlreadyHave.
                bool blocked = !item.IsOwn && LibraryLicenses.BlocksExport(item.License, isOwn: false);

                var row = new LibraryRow(
                    item.Group,
                    item.Kind.Category,
                    index,
                    item.Name,
                    blocked ? LibraryStatus.CannotImport : LibraryStatus.AlreadyHave,
                    blocked ? item with { ExportRefusal = SharingStrings.Library_Export_LicenseBlocked } : item);
                rows.Add(row);

                // A blocking licence may still belong to the signed-in author, which is read
                // afterwards.
                if (blocked)
                {
                    licensed.Add(row);
                }
            }
        }

        LibraryTree installed = new();
        // Set before SetTree, so export checks update this tree from here on.
        _itemsTree = installed;
        installed.AddRange(rows);
        LibraryRow? selectedRow = null;
        foreach (LibraryRow row in rows)
        {
            if (row.Payload is LibraryItem installedItem && previouslyChecked.ContainsKey((installedItem.Kind, installedItem.Id)))
            {
                installed.SetChecked(row, true);
            }

            if (row.Payload is LibraryItem item && selectedItem is { } reselected && reselected.Kind == item.Kind && reselected.Id == item.Id)
            {
                selectedRow = row;
            }
        }

        SetTree(installed);
        SelectedRow = selectedRow;

        // The ownership pass runs after the list shows; a newer load supersedes it.
        int load = ++_itemsLoad;
        // ItemsLoaded completes at once when no row needs its licence read.
        ItemsLoaded = licensed.Count > 0 ? ReadLicensesAsync(installed, licensed, load) : Task.CompletedTask;
        QueueExportChecks();
    }

    /// <summary>
    /// Reads the signed-in handle and unblocks each item whose licence its signed-in owner may
    /// export. A load superseded meanwhile applies nothing.
    /// </summary>
    private async Task ReadLicensesAsync(LibraryTree tree, List<LibraryRow> rows, int load)
    {
        string? signedIn = await _signedInHandle(CancellationToken.None);
        // The result is dropped if another load has started or the shown tree is no longer this
        // one, for example after switching to an import tree.
        if (load != _itemsLoad || !ReferenceEquals(tree, Tree))
        {
            return;
        }

        foreach (LibraryRow row in rows)
        {
            if (row.Payload is not LibraryItem item)
            {
                continue;
            }

            // A row whose licence stops blocking once ownership is known has its refusal cleared
            // and returns to AlreadyHave; rows that are still blocked are left unchanged.
            if (!LibraryLicenses.BlocksExport(item.License, LibraryLicenses.IsOwn(item, signedIn)))
            {
                row.Payload = item with { ExportRefusal = null };
                row.Status = LibraryStatus.AlreadyHave;
                tree.Update(row);
            }
        }

        RaiseCounts();
        RaiseDetails();
    }

    /// <summary>
    /// Queues each newly checked item for an export check and starts the checks if none run.
    /// </summary>
    private void QueueExportChecks()
    {
        // Only rows of the shown tree are taken; Toggle calls this only in Items mode, and
        // LoadItems calls it after SetTree.
        foreach (LibraryRow row in Tree.CheckedItems())
        {
            if (_exportChecked.Add(row))
            {
                _exportQueue.Enqueue(row);
            }
        }

        if (!_checkingExports && _exportQueue.Count > 0)
        {
            _checkingExports = true;
            ExportChecks = CheckExportsAsync();
        }
    }

    /// <summary>
    /// Each item's kind exports it off the calling thread. Only the refusal and warnings of the
    /// result are used; the file itself is discarded. Each await resumes on the context the loop
    /// started on, so rows and properties are updated there.
    /// </summary>
    private async Task CheckExportsAsync()
    {
        try
        {
            while (_exportQueue.TryDequeue(out LibraryRow? row))
            {
                if (row.Payload is not LibraryItem item)
                {
                    continue;
                }

                LibraryExportFile? file;
                try
                {
                    file = await Task.Run(() => item.Kind.ExportAsync(item, CancellationToken.None));
                }
                catch (Exception ex)
                {
                    // A failed check refuses the export and is logged.
                    _logger?.LogWarning("The export of library item '{0}' could not be checked: {1}", item.Name, ex.Message);
                    // A failed check becomes a refusal, so the row turns CannotImport just as for
                    // a refused export.
                    file = new LibraryExportFile(string.Empty, Array.Empty<byte>(), Array.Empty<string>(), SharingStrings.Library_Export_Failed);
                }

                // A newer load cleared the checks while this one ran: the result no longer applies.
                if (!_exportChecked.Contains(row))
                {
                    continue;
                }

                // A refusal changes the status and updates the row in the items tree; warnings
                // change only the payload, and the status is left alone.
                if (file?.Refusal is { } refusal)
                {
                    row.Payload = item with { ExportRefusal = refusal };
                    row.Status = LibraryStatus.CannotImport;
                    _itemsTree?.Update(row);
                }
                else if (file is { Warnings.Count: > 0 })
                {
                    row.Payload = item with { ExportWarnings = file.Warnings };
                }

                RaiseCounts();
                // Details are raised only for the selected row, since only that row's details are
                // shown.
                if (ReferenceEquals(row, SelectedRow))
                {
                    RaiseDetails();
                }
            }
        }
        finally
        {
            // Reset in a finally, so a later QueueExportChecks can start a new loop even if this
            // one threw.
            _checkingExports = false;
        }
    }

    private void RaiseDetails()
    {
        OnPropertyChanged(nameof(DetailReason));
        OnPropertyChanged(nameof(DetailWarnings));
        OnPropertyChanged(nameof(DetailLicense));
        OnPropertyChanged(nameof(DetailMeta));
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnPropertyChanged(nameof(IsEmpty));

    /// <summary>
    /// A session that has been dropped or replaced may still raise events; those are ignored.
    /// </summary>
    private void OnSessionUpdated(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(sender, _session))
        {
            return;
        }

        RaiseCounts();
    }

    // The store changed elsewhere: the items are read again now if they show and nothing runs.
    private void OnStoreChanged(object? sender, object e)
    {
        // Posted because the stores may raise their events on another thread. The list is marked
        // stale even while busy, so a later ShowItems or a finished import reads it.
        Post(() =>
        {
            _itemsStale = true;
            if (Mode == LibraryItemsMode.Items && !IsBusy)
            {
                LoadItems();
            }
        });
    }

    private void OnPreviewReady(LibraryRow row, BitmapSource preview)
    {
        // The preview is kept only if its row is still selected when the posted action runs.
        Post(() =>
        {
            if (ReferenceEquals(row, SelectedRow))
            {
                SelectedPreview = preview;
            }
        });
    }

    private void Post(Action action)
    {
        // Runs inline when there is no context or the caller is already on it; otherwise the
        // action is queued and runs later on that context.
        if (_context is null || ReferenceEquals(SynchronizationContext.Current, _context))
        {
            action();
            return;
        }

        _context.Post(_ => action(), null);
    }

    /// <summary>
    /// Calls the action directly on the reporting thread. Unlike System.Progress&lt;T&gt;, it does
    /// not post to a captured context, so Progress is set on whichever thread reports.
    /// </summary>
    private sealed class InlineProgress : IProgress<int>
    {
        private readonly Action<int> _report;
        public InlineProgress(Action<int> report) => _report = report;
        public void Report(int value) => _report(value);
    }
}
