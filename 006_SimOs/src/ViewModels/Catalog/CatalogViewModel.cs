/*
 * Backs the catalog page: it loads a paged grid of catalog items for the current search and
 * filters, shows one item's detail above the grid, and installs items. ReloadAsync first asks the
 * status service whether the catalog is open, then fetches the first page, and LoadMoreAsync
 * follows the cursor that the last page returned. Every reload bumps a generation counter, so a
 * response that arrives for an older query is dropped rather than mixed into the grid. An install
 * takes one of three routes: an available update, a rule set inserted on the current wheel's
 * device, or a new profile. After each route the card badges are recomputed from the update
 * service's lists. Update, session and feature events are posted to the captured synchronization
 * context before they touch bound state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Services.Account;
using SimOs.Services.Catalog;
using SimOs.Services.Sharing;
using SimOs.Views.Pages.Device;
using Wpf.Ui;

namespace SimOs.ViewModels.Catalog;

/// <summary>
/// Drives the catalog page: search, filters, the cursor-paginated product grid, the detail and sign-in
/// takeovers, and installation.
/// </summary>
public sealed partial class CatalogViewModel : ViewModelBase, IDisposable
{
    private readonly ICatalogApiClient _client;
    private readonly ICatalogInstallService _installs;
    private readonly ICatalogUpdateService _updates;
    private readonly IIxtadorServiceStatus _status;
    private readonly IAccountSession _session;
    private readonly ICatalogWheelSource _wheels;
    private readonly ICatalogThumbnailLoader? _thumbnails;
    private readonly Action<DeviceViewModel> _openLedPage;
    private readonly Action<Uri> _openInBrowser;
    /// <summary>
    /// Captured when the view model is built; Post uses it to bring event callbacks back onto this
    /// context.
    /// </summary>
    private readonly SynchronizationContext? _context;
    private readonly ILoggerAdapter? _logger;
    private readonly OnlineFeatures? _features;

    /// <summary>
    /// Snapshot of the current wheel, taken by ActivateAsync and read by BuildQuery for the map
    /// filter.
    /// </summary>
    private CatalogWheel? _wheel;
    /// <summary>
    /// Cursor for the next page, or null when there is none or a reload has started.
    /// </summary>
    private string? _nextCursor;
    /// <summary>
    /// Raised by every reload; async work compares its own captured copy with this to tell whether
    /// its results are stale.
    /// </summary>
    private int _generation;
    /// <summary>
    /// While true, filter property changes do not trigger reloads, so ActivateAsync can adjust
    /// FitsMyWheel without starting an extra query.
    /// </summary>
    private bool _applyingFilters;
    private bool _sessionInitialized;
    /// <summary>
    /// Set when FitsMyWheel was turned off because no wheel was present, so it can be turned back
    /// on once a wheel returns.
    /// </summary>
    private bool _fitsMyWheelTurnedOff;

    /// <summary>The container's constructor: a rule set's LED page opens through navigation, links in the system browser.</summary>
    public CatalogViewModel(ICatalogApiClient client, ICatalogInstallService installs, ICatalogUpdateService updates,
        IIxtadorServiceStatus status, IAccountSession session, ICatalogWheelSource wheels, ICatalogThumbnailLoader thumbnails,
        INavigationService navigationService, OnlineFeatures features, ILoggerAdapter<CatalogViewModel> logger)
        : this(client, installs, updates, status, session, wheels, thumbnails,
            device => OpenLedPage(navigationService, device), OpenInSystemBrowser, SynchronizationContext.Current, logger, features)
    {
    }

    /// <summary>
    /// Navigates only when the device link converts to a page type; otherwise the call does
    /// nothing.
    /// </summary>
    private static void OpenLedPage(INavigationService navigationService, DeviceViewModel device)
    {
        if (SimOs.Helpers.NameToPageTypeConverter.Convert(device.Link) is { } pageType)
            navigationService.Navigate(pageType, new DevicePageNavigationTarget(device, DevicePageSection.Led));
    }

    /// <summary>
    /// Takes the LED-page and browser actions as delegates and the context as a parameter; with a
    /// null context, Post runs actions inline on the calling thread.
    /// </summary>
    internal CatalogViewModel(ICatalogApiClient client, ICatalogInstallService installs, ICatalogUpdateService updates,
        IIxtadorServiceStatus status, IAccountSession session, ICatalogWheelSource wheels, ICatalogThumbnailLoader? thumbnails,
        Action<DeviceViewModel> openLedPage, Action<Uri> openInBrowser, SynchronizationContext? context, ILoggerAdapter? logger,
        OnlineFeatures? features = null)
    {
        // Optional; when it is null, IsAccountOn falls back to true.
        _features = features;
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _installs = installs ?? throw new ArgumentNullException(nameof(installs));
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _status = status ?? throw new ArgumentNullException(nameof(status));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _wheels = wheels ?? throw new ArgumentNullException(nameof(wheels));
        _thumbnails = thumbnails;
        _openLedPage = openLedPage ?? throw new ArgumentNullException(nameof(openLedPage));
        _openInBrowser = openInBrowser ?? throw new ArgumentNullException(nameof(openInBrowser));
        _context = context;
        _logger = logger;

        // Dispose removes the update and session handlers again.
        _updates.UpdatesChanged += OnUpdatesChanged;
        _session.StateChanged += OnSessionStateChanged;
        if (_features is not null)
        {
            _features.PropertyChanged += OnFeaturesChanged;
        }
    }

    public IReadOnlyList<CatalogOption<CatalogKindFilter>> KindOptions { get; } =
    [
        new(CatalogKindFilter.All, CatalogStrings.Kind_All),
        new(CatalogKindFilter.Profiles, CatalogStrings.Kind_Profiles),
        new(CatalogKindFilter.RuleSets, CatalogStrings.Kind_RuleSets),
    ];

    public IReadOnlyList<CatalogOption<CatalogSort>> SortOptions { get; } =
    [
        new(CatalogSort.Newest, CatalogStrings.Sort_Newest),
        new(CatalogSort.Downloads, CatalogStrings.Sort_Downloads),
        new(CatalogSort.Rating, CatalogStrings.Sort_Rating),
    ];

    /// <summary>
    /// Append fills this list and ReloadAsync clears it.
    /// </summary>
    public ObservableCollection<CatalogItemCardViewModel> Items { get; } = [];

    /// <summary>Which page state is visible. The detail page is separate and covers any of them.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading), nameof(IsList), nameof(IsEmpty), nameof(IsUnavailable), nameof(IsClosed))]
    public partial CatalogViewState State { get; private set; } = CatalogViewState.Loading;

    public bool IsLoading => State == CatalogViewState.Loading;
    public bool IsList => State == CatalogViewState.List;
    public bool IsEmpty => State == CatalogViewState.Empty;
    public bool IsUnavailable => State == CatalogViewState.Unavailable;
    public bool IsClosed => State == CatalogViewState.Closed;

    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;
    [ObservableProperty] public partial CatalogKindFilter KindFilter { get; set; } = CatalogKindFilter.All;
    [ObservableProperty] public partial CatalogSort Sort { get; set; } = CatalogSort.Newest;
    [ObservableProperty] public partial bool FitsMyWheel { get; set; } = true;
    [ObservableProperty] public partial bool CanFitMyWheel { get; private set; }
    [ObservableProperty] public partial bool HasMore { get; private set; }
    [ObservableProperty] public partial bool IsLoadingMore { get; private set; }

    /// <summary>The open product's detail, or null when the page is browsing the grid.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsDetail), nameof(ShowsBrowse))]
    public partial CatalogItemDetailViewModel? Detail { get; private set; }

    public bool ShowsDetail => Detail is not null;
    public bool ShowsBrowse => Detail is null;

    /// <summary>A one-line result shown after an install.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    public partial string StatusMessage { get; private set; } = string.Empty;

    public bool HasStatusMessage => StatusMessage.Length > 0;

    private bool IsSignedIn => _session.State.Status == AccountStatus.SignedIn;

    /// <summary>
    /// With no feature source, account features count as on.
    /// </summary>
    private bool IsAccountOn => _features?.IsAccountOn ?? true;

    /// <summary>Prepares the page when it appears.</summary>
    public override System.Threading.Tasks.Task OnNavigatedToAsync() => ActivateAsync();

    public async Task ActivateAsync()
    {
        // The flag is set before the await, so session restore is tried once per instance, even
        // when it fails.
        if (!_sessionInitialized)
        {
            _sessionInitialized = true;
            try
            {
                await _session.InitializeAsync(CancellationToken.None);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _logger?.LogWarning("The catalog could not restore the sign-in ({0})", exception.GetType().Name);
            }
        }

        // Example: with no wheel and FitsMyWheel true, the filter is turned off and marked as
        // turned off automatically; on a later activation with a wheel, it is turned back on. If
        // the user turned it off, the mark is clear and it stays off.
        _wheel = _wheels.Current;
        _applyingFilters = true;
        try
        {
            CanFitMyWheel = _wheel is not null;
            if (_wheel is null && FitsMyWheel)
            {
                FitsMyWheel = false;
                _fitsMyWheelTurnedOff = true;
            }
            else if (_wheel is not null && _fitsMyWheelTurnedOff)
            {
                FitsMyWheel = true;
                _fitsMyWheelTurnedOff = false;
            }
        }
        finally
        {
            _applyingFilters = false;
        }

        // The update check is not awaited so the grid can load at once; CheckUpdatesAsync logs its
        // failures, and the UpdatesChanged event refreshes the badges later.
        _ = CheckUpdatesAsync();
        await ReloadAsync();
    }

    public void Dispose()
    {
        _updates.UpdatesChanged -= OnUpdatesChanged;
        _session.StateChanged -= OnSessionStateChanged;
    }

    /// <summary>
    /// Installs the item the card shows: an installed item with an update available is updated,
    /// a rule set is inserted into the connected wheel's profiles, and anything else comes in as a new profile.
    /// </summary>
    internal async Task InstallItemAsync(CatalogItemCardViewModel card)
    {
        CatalogItemSummary item = card.Summary;
        // Items without a listed version cannot be installed and are ignored.
        if (item.CurrentVersion is not { } listedVersion)
        {
            return;
        }

        // An existing update for this item takes priority over a fresh install.
        CatalogAvailableUpdate? available = _updates.Updates.FirstOrDefault(update => update.Installed.ItemId == item.ItemId);
        if (available is not null)
        {
            CatalogUpdateOutcome outcome = await _updates.UpdateAsync(available, CancellationToken.None);
            // For a reinsert, the version from the outcome is used, falling back to the listed
            // version when the outcome has none.
            if (outcome.Status == CatalogUpdateStatus.ReinsertOffered)
            {
                await InsertRuleSetAsync(item.ItemId, outcome.CurrentVersion ?? listedVersion);
                RefreshInstallStates();
                return;
            }

            // Installed and UpToDate both show the standard message; any other status shows the
            // service's own text.
            StatusMessage = outcome.Status is CatalogUpdateStatus.Installed or CatalogUpdateStatus.UpToDate ? CatalogStrings.Installed_Message : outcome.Message;
            MarkInstalledThisSession(outcome.Install, card);
            RefreshInstallStates();
            return;
        }

        // A rule set is never installed as a profile; it needs the wheel's device.
        if (item.Kind == CatalogKind.LedRules)
        {
            await InsertRuleSetAsync(item.ItemId, listedVersion);
            RefreshInstallStates();
            return;
        }

        CatalogInstallOutcome install = await _installs.InstallAsync(item.ItemId, listedVersion, new CatalogInstallTarget.NewProfile(), CancellationToken.None);
        StatusMessage = install.Status == CatalogInstallStatus.Installed ? CatalogStrings.Installed_Message : install.Message;
        MarkInstalledThisSession(install, card);
        RefreshInstallStates();
    }

    private static void OpenInSystemBrowser(Uri uri)
    {
        // Shell execution opens the URI with the system's default handler; the returned process
        // handle is disposed at once.
        var startInfo = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
        using var _ = Process.Start(startInfo);
    }

    [RelayCommand]
    private Task SearchAsync() => ReloadAsync();

    [RelayCommand]
    private Task RetryAsync() => ReloadAsync();

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // Paging is allowed only while the list is shown, a cursor exists and no other page is
        // loading.
        if (!HasMore || IsLoadingMore || State != CatalogViewState.List || _nextCursor is null)
        {
            return;
        }

        // Captures the generation so a reload that starts during the request is detected
        // afterwards.
        int generation = _generation;
        IsLoadingMore = true;
        try
        {
            CatalogQuery query = BuildQuery(cursor: _nextCursor);
            CatalogResponse<CatalogPage> response = await _client.BrowseAsync(query, CancellationToken.None);
            if (generation != _generation)
            {
                return; // A filter changed while this page was loading.
            }

            if (response.Value is { } page)
            {
                Append(page);
            }
            else
            {
                // A failed page stops further paging but leaves the cards already loaded in place.
                HasMore = false;
            }
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    [RelayCommand]
    private Task InstallAsync(CatalogItemCardViewModel? card) => card is null ? Task.CompletedTask : InstallItemAsync(card);

    [RelayCommand]
    private async Task OpenItemAsync(CatalogItemCardViewModel? card)
    {
        if (card is null)
        {
            return;
        }

        // The detail calls back into this view model to install, read the installed version and
        // sign in.
        var detail = new CatalogItemDetailViewModel(card, _client,
            install: () => InstallItemAsync(card),
            installedVersion: () => InstalledVersion(card.ItemId),
            signIn: SignInAsync,
            openInBrowser: _openInBrowser)
        {
            IsSignedIn = IsSignedIn,
            IsAccountOn = IsAccountOn
        };
        // Clears the previous install message so it does not carry over to the new detail.
        StatusMessage = string.Empty;
        Detail = detail;

        CatalogFailure? failure = await detail.LoadAsync(CancellationToken.None);
        // The message is set only if this detail is still open; the user may have closed it or
        // opened another one while it loaded.
        if (failure is not null && ReferenceEquals(Detail, detail))
        {
            detail.StatusMessage = failure.Error is CatalogError.NotPublished or CatalogError.NotFound
                ? SharingStrings.Catalog_NotFound
                : CatalogStrings.Unavailable_Title;
        }
    }

    [RelayCommand]
    private void CloseItem() => Detail = null;

    /// <summary>
    /// After a successful sign-in, the open detail reloads so it can show the signed-in state.
    /// </summary>
    private async Task SignInAsync()
    {
        AccountState outcome = await _session.SignInAsync(CancellationToken.None);
        if (outcome.Status == AccountStatus.SignedIn && Detail is { } detail)
        {
            detail.IsSignedIn = true;
            await detail.LoadAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Prepares a rule set's triggers for the connected wheel and opens the LED page to insert them.
    /// </summary>
    private async Task InsertRuleSetAsync(Guid itemId, int version)
    {
        CatalogWheel? wheel = _wheels.Current;
        DeviceViewModel? device = wheel?.Device;
        // A connected device with a non-empty id is required; otherwise the user is told that a
        // wheel is needed.
        if (device?.DeviceId is not { Length: > 0 } deviceId)
        {
            StatusMessage = CatalogStrings.NeedsWheel;
            return;
        }

        CatalogInstallOutcome outcome = await _installs.InstallAsync(itemId, version, new CatalogInstallTarget.InsertRules(deviceId), CancellationToken.None);
        // Only ReadyToInsert moves on to the LED page; any other status only shows the message.
        if (outcome.Status != CatalogInstallStatus.ReadyToInsert)
        {
            StatusMessage = outcome.Message;
            return;
        }

        StatusMessage = string.Empty;
        if (IsSignedIn && Detail?.Card.ItemId == itemId)
        {
            Detail.InstalledThisSession = true;
        }

        // The device is known to be non-null here, because the pattern above matched its id.
        _openLedPage(device!);
    }

    /// <summary>
    /// Highest installed version of the item, or null when none is installed, since Max over an
    /// empty sequence of nullable ints returns null.
    /// </summary>
    private int? InstalledVersion(Guid itemId) =>
        _updates.ListInstalled().Where(entry => entry.ItemId == itemId).Select(entry => (int?)entry.Version).Max();

    private void MarkInstalledThisSession(CatalogInstallOutcome? outcome, CatalogItemCardViewModel card)
    {
        // The detail is marked only for a real install by a signed-in user, and only when it shows
        // this same card instance.
        if (outcome?.Status == CatalogInstallStatus.Installed && IsSignedIn && Detail is { } detail && ReferenceEquals(detail.Card, card))
        {
            detail.InstalledThisSession = true;
        }
    }

    private void ReloadForFilters()
    {
        if (!_applyingFilters)
        {
            _ = ReloadAsync();
        }
    }

    private async Task ReloadAsync()
    {
        // Incrementing before any await invalidates every request that is still in flight from an
        // earlier query or page.
        int generation = ++_generation;
        State = CatalogViewState.Loading;
        Items.Clear();
        _nextCursor = null;
        HasMore = false;

        IxtadorCatalogAvailability availability = await _status.GetCatalogAsync(CancellationToken.None);
        if (generation != _generation)
        {
            return;
        }

        if (availability != IxtadorCatalogAvailability.Available)
        {
            // Closed gets its own page state; any other availability other than Available counts
            // as unavailable.
            State = availability == IxtadorCatalogAvailability.Closed ? CatalogViewState.Closed : CatalogViewState.Unavailable;
            return;
        }

        CatalogResponse<CatalogPage> response = await _client.BrowseAsync(BuildQuery(cursor: null), CancellationToken.None);
        if (generation != _generation)
        {
            return;
        }

        if (response.Value is not { } page)
        {
            _logger?.LogInformation("The catalog list could not be read: {0}", response.Failure?.Error);
            State = CatalogViewState.Unavailable;
            return;
        }

        Append(page);
        // A successful page with no items shows the empty state, not the list.
        State = Items.Count == 0 ? CatalogViewState.Empty : CatalogViewState.List;
    }

    /// <summary>
    /// Example: All kinds gives a null Kind, and a search text of two spaces gives a null Text
    /// while "  red " becomes "red". With FitsMyWheel on but no wheel, both map fields are null.
    /// </summary>
    private CatalogQuery BuildQuery(string? cursor) => new(
        Kind: KindFilter switch { CatalogKindFilter.Profiles => CatalogKind.LedProfile, CatalogKindFilter.RuleSets => CatalogKind.LedRules, _ => null },
        MapId: FitsMyWheel ? _wheel?.MapId : null,
        MapVersion: FitsMyWheel ? _wheel?.MapVersion : null,
        Text: string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
        Sort: Sort,
        Cursor: cursor);

    private void Append(CatalogPage page)
    {
        Dictionary<Guid, CatalogInstallState> installedStates = ReadInstallStates();
        foreach (CatalogItemSummary summary in page.Items)
        {
            // A card already on the grid keeps its place; the next refresh rebuilds the grid anyway.
            if (Items.Any(existing => existing.ItemId == summary.ItemId))
            {
                continue;
            }

            // Items missing from the map get the enum's default install state.
            var card = new CatalogItemCardViewModel(summary) { InstallState = installedStates.GetValueOrDefault(summary.ItemId) };
            Items.Add(card);
            if (_thumbnails is { } thumbnails)
            {
                // Thumbnails load without being awaited, so the cards show before their images
                // arrive.
                _ = card.LoadThumbnailAsync(thumbnails, CancellationToken.None);
            }
        }

        _nextCursor = page.NextCursor;
        // A null cursor means the last page has been reached.
        HasMore = page.NextCursor is not null;
    }

    private Dictionary<Guid, CatalogInstallState> ReadInstallStates()
    {
        var states = new Dictionary<Guid, CatalogInstallState>();
        foreach (CatalogInstalledEntry entry in _updates.ListInstalled())
        {
            states[entry.ItemId] = CatalogInstallState.Installed;
        }

        // Updates are written after installs, so an installed item that has an update ends up as
        // UpdateAvailable.
        foreach (CatalogAvailableUpdate update in _updates.Updates)
        {
            states[update.Installed.ItemId] = CatalogInstallState.UpdateAvailable;
        }

        return states;
    }

    private void RefreshInstallStates()
    {
        Dictionary<Guid, CatalogInstallState> states = ReadInstallStates();
        foreach (CatalogItemCardViewModel card in Items)
        {
            card.InstallState = states.GetValueOrDefault(card.ItemId);
        }

        // After a reload the open detail's card may no longer be in the grid, so its badge is
        // updated separately.
        if (Detail?.Card is { } detailCard && !Items.Contains(detailCard))
        {
            detailCard.InstallState = states.GetValueOrDefault(detailCard.ItemId);
        }
    }

    private async Task CheckUpdatesAsync()
    {
        try
        {
            await _updates.CheckAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger?.LogWarning("The catalog update check failed ({0})", exception.GetType().Name);
        }
    }

    private void OnUpdatesChanged(object? sender, EventArgs e) => Post(RefreshInstallStates);

    private void OnFeaturesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the account toggle matters here; other feature changes are ignored.
        if (e.PropertyName != nameof(OnlineFeatures.IsAccountOn))
        {
            return;
        }

        Post(() =>
        {
            if (Detail is { } detail)
            {
                detail.IsAccountOn = IsAccountOn;
            }
        });
    }

    private void OnSessionStateChanged(object? sender, EventArgs e) => Post(() =>
    {
        if (Detail is { } detail)
        {
            detail.IsSignedIn = IsSignedIn;
        }
    });

    private void Post(Action action)
    {
        // Posts only when a context exists and the caller is on a different one; otherwise the
        // action runs at once.
        if (_context is not null && !ReferenceEquals(SynchronizationContext.Current, _context))
        {
            _context.Post(_ => action(), null);
            return;
        }

        action();
    }

    partial void OnSearchTextChanged(string value)
    {
        // Search fires on the button and on clearing — not on every keystroke.
        if (string.IsNullOrWhiteSpace(value))
        {
            ReloadForFilters();
        }
    }

    partial void OnKindFilterChanged(CatalogKindFilter value) => ReloadForFilters();

    partial void OnSortChanged(CatalogSort value) => ReloadForFilters();

    partial void OnFitsMyWheelChanged(bool value)
    {
        // A change made by the user clears the automatic mark, so ActivateAsync will not override
        // the user's choice.
        if (!_applyingFilters)
        {
            _fitsMyWheelTurnedOff = false;
        }

        ReloadForFilters();
    }
}
