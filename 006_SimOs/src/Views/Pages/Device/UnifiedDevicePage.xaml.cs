/*
 * Hosts a device's sections as a row of toggle-button tabs over one sub-page frame, resolving each
 * section's sub-page from the service provider and swapping it in on tab selection. Navigation
 * into the page turns its parameter into a device and an optional section, resets the single view
 * model when the device changes, and then selects the requested or the first visible tab. Tab
 * changes run through NavigateToSubPageAsync, with _isUpdatingTabs blocking re-entry and a failed
 * change restoring the previous tab. LED and UltraLink sub-pages can be kept alive across
 * read-only navigation; a snapshot of the device, adapter, transport device, wheel and connection
 * generation must still match before they are reused. The _navigationLifetime counter and that
 * snapshot are rechecked after each await, so work started for an earlier visit or device stops
 * instead of touching the current one.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using SimOs;
using SimOs.Controls;
using SimOs.Core;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Logging;
using SimOs.Core.Content;
using SimOs.Core.Led;
using SimOs.Services;
using SimOs.ViewModels;
using SimOs.ViewModels.Led;
using SimOs.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages.Device;

/// <summary>
/// Unified device page that consolidates General, LED, and Display settings.
/// </summary>
public partial class UnifiedDevicePage : SimOsPage, INavigableView<UnifiedDevicePageViewModel>, INavigationParameterAware, INavigationAware
{
    private readonly ILoggerAdapter<UnifiedDevicePage> _logger;
    private readonly global::Wpf.Ui.INavigationService _navigationService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// May be null. IsSupportedContextualDevice then accepts every device without looking up its
    /// adapter.
    /// </summary>
    private readonly IDeviceManagerService? _deviceManagerService;
    /// <summary>
    /// Drives the tab-selection debounce delay. The constructor falls back to the system clock when
    /// none is passed.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// The currently selected tab button.
    /// </summary>
    private ToggleButton? _currentTab;

    /// <summary>
    /// Replaced on every visibility-related view model change. Each new call cancels the previous
    /// one, so only the last change inside the delay window runs the tab check.
    /// </summary>
    private CancellationTokenSource? _tabSelectionDebounce;
    private static readonly TimeSpan TabSelectionDebounceDelay = TimeSpan.FromMilliseconds(75);

    /// <summary>
    /// Section requested while the device cannot offer it yet. Honoured when
    /// the section becomes available; dropped when it cannot become available.
    /// </summary>
    private DevicePageSection? _heldSection;
    /// <summary>
    /// The LED sub-page kept mounted-in-memory while UltraLink is shown for the same device.
    /// Selecting the LED tab reuses it instead of resolving a new one, and
    /// ReleaseRetainedSubPagesAsync clears it.
    /// </summary>
    private DeviceLedSubPage? _retainedLedSubPage;
    /// <summary>
    /// The UltraLink sub-page kept alive while the LED tab is shown again for the same device. It
    /// is reused instead of resolving a new instance.
    /// </summary>
    private DeviceUltraLinkSubPage? _retainedUltraLinkSubPage;
    /// <summary>
    /// This field and the four after it form the device-identity snapshot written once by
    /// CaptureRetainedDeviceIdentity and compared by IsRetainedDeviceCurrent. While this one is
    /// null there is no snapshot, and every identity check passes.
    /// </summary>
    private DeviceViewModel? _retainedDraftDevice;
    private IUsbDeviceAdapter? _retainedDraftAdapter;
    private IUsbDeviceApi? _retainedDraftUsbDevice;
    private object? _retainedDraftWheel;
    /// <summary>
    /// Zero also stands for "no adapter", matching the ?? 0 used wherever the live generation is
    /// read.
    /// </summary>
    private int _retainedDraftGeneration;

    /// <summary>
    /// Identity of the device currently initialised into this page's single
    /// view model. Used to detect (and reset on) retargeting between devices.
    /// </summary>
    private string? _initializedDeviceId;

    /// <summary>
    /// Guards against recursive tab updates.
    /// </summary>
    private bool _isUpdatingTabs;
    /// <summary>
    /// Set by PreserveDeviceDraftForReadOnlyNavigation. While true, OnNavigatedFromAsync keeps the
    /// mounted LED or UltraLink sub-page. It is cleared only by a successful
    /// ResumeRetainedDraftAsync or by CancelReadOnlyNavigationPreservationAsync.
    /// </summary>
    private bool _preserveDraftForReadOnlyNavigation;
    /// <summary>
    /// Set by PrepareForAutomaticRemoval and read-and-cleared exactly once by
    /// ConsumeAutomaticRemovalNavigation.
    /// </summary>
    private bool _automaticRemovalNavigationPending;
    /// <summary>
    /// Last observed IsDfuMode. It lets the property handler react only to the transition from DFU
    /// mode to normal mode.
    /// </summary>
    private bool _wasDfuMode;
    /// <summary>
    /// While pending, the next OnNavigatedToAsync that carries the same parameter instance, with
    /// the retained device still current, is swallowed instead of rebuilding the page.
    /// </summary>
    private bool _retainedNavigationReplayPending;
    private object? _retainedNavigationReplayParameter;
    /// <summary>
    /// Non-null from the moment OnNavigatedFromAsync clears the frame until OnSubPageNavigated sees
    /// the frame show something other than _retiringSubPage. Incoming navigations await it before
    /// reusing the frame.
    /// </summary>
    private TaskCompletionSource? _pendingFrameClear;
    private object? _retiringSubPage;
    /// <summary>
    /// Incremented on every navigation to and from the page. Async paths capture it and abandon
    /// their work if it changed across an await.
    /// </summary>
    private int _navigationLifetime;
    /// <summary>
    /// LED editor context carried by a contextual entry. It is handed to the LED sub-page once that
    /// page is shown, then cleared.
    /// </summary>
    private ContentLedEditorContext? _pendingLedEditorContext;
    /// <summary>
    /// Holds only the newest lighting request, since later requests overwrite it.
    /// OpenUltraLinkLightingAsync and DrainUltraLinkLightingTarget consume it.
    /// </summary>
    private DevicePageNavigationTarget? _queuedUltraLinkLightingTarget;
    /// <summary>
    /// Re-entrancy guard. While the lighting loop runs, new requests only update the queue.
    /// </summary>
    private bool _openingUltraLinkLighting;
    /// <summary>
    /// The pending wait for the UltraLink sub-page to reach the frame. RetireLightingFrameArrival
    /// completes it with false so a superseded wait ends at once.
    /// </summary>
    private TaskCompletionSource<bool>? _lightingFrameArrival;

    /// <summary>
    /// Initializes a new instance of the <see cref="UnifiedDevicePage"/> class.
    /// </summary>
    /// <param name="viewModel">The view model for this page.</param>
    /// <param name="navigationService">The navigation service for page navigation.</param>
    /// <param name="serviceProvider">The service provider for resolving sub-pages.</param>
    /// <param name="applicationCore">The application core service.</param>
    /// <param name="logger">The logger instance.</param>
    /// <param name="deviceManagerService">The device manager service (optional for testing).</param>
    public UnifiedDevicePage(
        UnifiedDevicePageViewModel viewModel,
        global::Wpf.Ui.INavigationService navigationService,
        IServiceProvider serviceProvider,
        ApplicationCore applicationCore,
        ILoggerAdapter<UnifiedDevicePage> logger,
        IDeviceManagerService? deviceManagerService = null,
        TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _navigationService = navigationService;
        _serviceProvider = serviceProvider;
        _deviceManagerService = deviceManagerService;
        // Tests can pass their own TimeProvider to control the debounce; otherwise real time is
        // used.
        _timeProvider = timeProvider ?? TimeProvider.System;

        ViewModel = viewModel;
        ApplicationCore = applicationCore;
        // Bindings resolve against the page itself, so XAML reaches ViewModel and ApplicationCore
        // through these properties.
        DataContext = this;

        // Creates the named elements such as SubPageFrame and the tabs. It must run before the
        // Navigated subscription below.
        InitializeComponent();

        // Listen for sub-page navigation to scroll top on each new sub-page
        SubPageFrame.Navigated += OnSubPageNavigated;
    }

    /// <summary>
    /// Gets the application core service for UI path calculations.
    /// </summary>
    public ApplicationCore ApplicationCore { get; }

    /// <summary>
    /// Gets the view model bound to this pane.
    /// </summary>
    public UnifiedDevicePageViewModel ViewModel { get; }

    /// <summary>
    /// Called when navigating to this page.
    /// </summary>
    public Task OnNavigatedToAsync()
    {
        // Implementation handled in OnNavigatedToAsync(object) overload
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called when navigating to this page with parameters.
    /// </summary>
    /// <param name="parameter">
    /// Either a <see cref="DeviceLedNavigationTarget"/> (contextual entry from
    /// the content library, carrying the target section), a
    /// <see cref="DevicePageNavigationTarget"/> (a device section), or a
    /// <see cref="DeviceViewModel"/> (a plain device navigation, which returns
    /// to the default section).
    /// </param>
    public async Task OnNavigatedToAsync(object parameter)
    {
        // An expected replay is cancelled either way. Only a navigation with the very same
        // parameter instance, while the retained device identity still matches, is ignored as a
        // replay.
        if (_retainedNavigationReplayPending)
        {
            var sameReadOnlyNavigation = ReferenceEquals(parameter, _retainedNavigationReplayParameter) &&
                                         IsRetainedDeviceCurrent();
            CancelRetainedNavigationReplay();
            if (sameReadOnlyNavigation)
            {
                return;
            }
        }

        // The captured value is compared after the awaits below, so a newer navigation that starts
        // meanwhile makes this one stop.
        var navigationLifetime = ++_navigationLifetime;
        // A new navigation supersedes any in-flight UltraLink frame wait and any queued lighting
        // request from the previous one.
        RetireLightingFrameArrival();
        _queuedUltraLinkLightingTarget = null;

        // An invalid contextual LED entry never opens the device. The page sends the user to the
        // content article list with no editor context kept.
        if (parameter is DeviceLedNavigationTarget contextualTarget &&
            !IsValidContextualTarget(contextualTarget))
        {
            _pendingLedEditorContext = null;
            NavigateToContentFallback();
            return;
        }

        var ledNavigationTarget = parameter as DeviceLedNavigationTarget;
        var deviceNavigationTarget = parameter as DevicePageNavigationTarget;
        DeviceViewModel? incomingDevice;
        DevicePageSection? requestedSection;
        // Parameter mapping: an LED target opens the Led section with its editor context, a
        // section target opens its own section, and a bare DeviceViewModel opens no particular
        // section. Any other parameter yields no device and ends at the null check below.
        if (ledNavigationTarget is not null)
        {
            incomingDevice = ledNavigationTarget.Device;
            requestedSection = DevicePageSection.Led;
            _pendingLedEditorContext = ledNavigationTarget.Context;
        }
        else if (deviceNavigationTarget is not null)
        {
            incomingDevice = deviceNavigationTarget.Device;
            requestedSection = deviceNavigationTarget.Section;
            _pendingLedEditorContext = null;
        }
        else
        {
            incomingDevice = parameter as DeviceViewModel;
            requestedSection = null;
            _pendingLedEditorContext = null;
        }

        if (incomingDevice is null)
        {
            return;
        }

        // If the last departure is still clearing the frame, wait for OnSubPageNavigated to finish
        // it. If another navigation started during that wait, this one gives up.
        var pendingFrameClear = _pendingFrameClear;
        if (pendingFrameClear is not null)
        {
            await pendingFrameClear.Task;
            if (navigationLifetime != _navigationLifetime)
            {
                return;
            }
        }

        var incomingDeviceId = incomingDevice.DeviceId;

        // Read-only preservation applies only when a preserved LED or UltraLink page is still in
        // the frame. A return to the same device with no section, Led or UltraLink resumes the
        // draft. Anything else must pass the unsaved-changes check and then drop the preservation.
        if (_preserveDraftForReadOnlyNavigation &&
            SubPageFrame.Content is DeviceLedSubPage or DeviceUltraLinkSubPage)
        {
            // Explicit read-only return to the same device: resume the
            // preserved draft instead of rebuilding.
            if (string.Equals(_initializedDeviceId, incomingDeviceId, StringComparison.Ordinal) &&
                (!requestedSection.HasValue ||
                 requestedSection.Value is DevicePageSection.Led or DevicePageSection.UltraLink))
            {
                // The navigation is always current here, so the callback just returns true. If
                // resuming fails, an UltraLink request falls back with DeviceSectionUnavailable,
                // and other requests get the reason chosen by NavigateToContentFallback.
                if (!await ResumeRetainedDraftAsync(
                        ledNavigationTarget?.Context,
                        requestedSection,
                        () => true,
                        deviceNavigationTarget))
                {
                    NavigateToContentFallback(
                        requestedSection == DevicePageSection.UltraLink
                            ? ContentArticleListFallbackReason.DeviceSectionUnavailable
                            : null);
                }
                return;
            }

            // If a sub-page refuses to be left, the whole navigation is abandoned and the page
            // stays as it was.
            if (!await CanNavigateAwayAsync())
            {
                return;
            }
            // Clearing the flag makes OnNavigatedFromAsync run its full teardown. That teardown
            // also increments _navigationLifetime and may start a frame clear.
            await CancelReadOnlyNavigationPreservationAsync();
        }

        // Opening a different device in this reused page leaves the previous
        // device's sub-page before the view model resets.
        if (_initializedDeviceId is not null &&
            _initializedDeviceId != incomingDeviceId)
        {
            // A refusal here keeps the previous device open, and the view model is not reset.
            if (!await TryLeaveCurrentSubPageAsync())
            {
                return;
            }
            // The reset order matters: the old sub-page has already been notified and released,
            // then the view model is cleaned and the tab and frame emptied. A held section from
            // the old device is dropped.
            ViewModel.Cleanup();
            _currentTab?.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
            _currentTab = null;
            SubPageFrame.Content = null;
            AbandonHeldSection("Another device is open.");
        }

        // Set main page properties
        ViewModel.DeviceViewModel = incomingDevice;

        // Subscribe to load tab visibility after device is set
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // Removing first keeps exactly one subscription across repeated navigations to the reused
        // page.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;

        await ViewModel.InitializeAsync();

        // The device id is recorded only after InitializeAsync completes. Later checks such as
        // IsValidContextualTarget compare against it.
        _initializedDeviceId = incomingDeviceId;

        // Baseline for DFU detection, so only a later change from true to false re-selects the
        // default tab.
        _wasDfuMode = ViewModel.IsDfuMode;

        if (requestedSection is null)
        {
            AbandonHeldSection("The device page was opened without a section.");
            await SelectDefaultTabAsync();
            return;
        }

        // A requested section opens its own tab, not the first visible one;
        // a momentarily unavailable one is held until the device offers it.
        await SelectRequestedTabAsync(requestedSection.Value);

        // Lighting opens after the section has been selected, and only for section targets that
        // ask for it.
        if (deviceNavigationTarget?.OpenUltraLinkLighting == true)
        {
            await OpenUltraLinkLightingAsync(deviceNavigationTarget);
        }
    }

    /// <summary>
    /// Entry point for returning to a section while the page stays open. It discards any pending
    /// lighting wait or request first.
    /// </summary>
    internal Task ReturnToSectionAsync(DevicePageSection section)
    {
        RetireLightingFrameArrival();
        _queuedUltraLinkLightingTarget = null;
        return SelectRequestedTabAsync(section);
    }

    internal Task ReturnToSectionAsync(DevicePageNavigationTarget target)
    {
        // Lighting targets take the lighting path, which selects the UltraLink tab itself before
        // opening the group.
        if (target.OpenUltraLinkLighting)
        {
            return OpenUltraLinkLightingAsync(target);
        }

        RetireLightingFrameArrival();
        _queuedUltraLinkLightingTarget = null;
        return SelectRequestedTabAsync(target.Section);
    }

    internal async Task OpenUltraLinkLightingAsync(DevicePageNavigationTarget target)
    {
        // Only UltraLink section targets flagged to open lighting are processed; any other target
        // is ignored.
        if (!target.OpenUltraLinkLighting || target.Section != DevicePageSection.UltraLink)
        {
            return;
        }

        // The newest request replaces any queued one. If a tab update or another loop is running,
        // that caller's finally block drains the queue later.
        _queuedUltraLinkLightingTarget = target;
        if (_isUpdatingTabs || _openingUltraLinkLighting)
        {
            return;
        }

        _openingUltraLinkLighting = true;
        try
        {
            // The loop runs until the queue is empty. A request that arrives during an await
            // replaces the queue entry, makes the current one skip, and is handled in the next
            // pass.
            while (_queuedUltraLinkLightingTarget is { } currentTarget)
            {
                _queuedUltraLinkLightingTarget = null;
                if (!IsValidDeviceSectionTarget(currentTarget))
                {
                    continue;
                }

                // While the frame is still being cleared, the target is dropped rather than
                // retried.
                if (_pendingFrameClear is not null)
                {
                    continue;
                }
                // Snapshot taken before the tab switch. Any difference afterwards means the
                // device, connection or navigation moved on, and this target is skipped.
                var navigationLifetime = _navigationLifetime;
                var device = ViewModel.DeviceViewModel;
                var adapter = ViewModel.DeviceAdapter;
                var transportDevice = adapter?.Device;
                var connectionGeneration = adapter?.ConnectionGeneration ?? 0;
                var wheel = adapter?.Wheel;
                if (!await SelectUltraLinkAndWaitForFrameAsync() ||
                    _queuedUltraLinkLightingTarget is not null ||
                    navigationLifetime != _navigationLifetime ||
                    !ReferenceEquals(device, ViewModel.DeviceViewModel) ||
                    !ReferenceEquals(adapter, ViewModel.DeviceAdapter) ||
                    !ReferenceEquals(transportDevice, ViewModel.DeviceAdapter?.Device) ||
                    connectionGeneration != (ViewModel.DeviceAdapter?.ConnectionGeneration ?? 0) ||
                    !Equals(wheel, ViewModel.DeviceAdapter?.Wheel) ||
                    !IsValidDeviceSectionTarget(currentTarget))
                {
                    continue;
                }

                // Lighting opens only on the live UltraLink sub-page that is actually in the
                // frame.
                if (ViewModel.SelectedSection == DevicePageSection.UltraLink &&
                    SubPageFrame.Content is DeviceUltraLinkSubPage ultraLinkPage)
                {
                    await ultraLinkPage.ViewModel.OpenLightingFromNavigationAsync(
                        currentTarget.UltraLinkLightingGroupId);
                }
            }
        }
        catch (Exception exception)
        {
            // Errors are logged and not rethrown, because DrainUltraLinkLightingTarget starts this
            // method without awaiting it.
            _logger.LogError("UltraLink lighting navigation failed: {Error}", exception);
        }
        finally
        {
            _openingUltraLinkLighting = false;
            // A request left queued, for example after an exception, gets another run once the
            // guard is down.
            DrainUltraLinkLightingTarget();
        }
    }

    private void DrainUltraLinkLightingTarget()
    {
        if (_isUpdatingTabs || _openingUltraLinkLighting ||
            _queuedUltraLinkLightingTarget is not { } target)
        {
            return;
        }
        // Fire-and-forget. The method logs its own failures and rechecks every guard.
        _ = OpenUltraLinkLightingAsync(target);
    }

    private async Task<bool> SelectUltraLinkAndWaitForFrameAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // frame's event handlers when they complete the task.
        var arrived = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _lightingFrameArrival = arrived;
        // Only a Navigated event that lands on an UltraLink sub-page reports success. A failed or
        // stopped navigation, an unloaded frame, or RetireLightingFrameArrival all report false.
        NavigatedEventHandler loaded = (_, args) =>
            arrived.TrySetResult(args.Content is DeviceUltraLinkSubPage);
        NavigationFailedEventHandler failed = (_, _) => arrived.TrySetResult(false);
        NavigationStoppedEventHandler stopped = (_, _) => arrived.TrySetResult(false);
        RoutedEventHandler unloaded = (_, _) => arrived.TrySetResult(false);

        SubPageFrame.Navigated += loaded;
        SubPageFrame.NavigationFailed += failed;
        SubPageFrame.NavigationStopped += stopped;
        SubPageFrame.Unloaded += unloaded;
        try
        {
            await SelectRequestedTabAsync(DevicePageSection.UltraLink);
            // If the UltraLink page is already in the frame after selection, no event is awaited.
            // The section and the frame content are then checked again, because a hold or a later
            // selection can leave a different page showing.
            if ((SubPageFrame.Content is DeviceUltraLinkSubPage ||
                 await arrived.Task) &&
                ViewModel.SelectedSection == DevicePageSection.UltraLink &&
                SubPageFrame.Content is DeviceUltraLinkSubPage)
            {
                _lightingFrameArrival = null;
                return true;
            }
            return false;
        }
        finally
        {
            // Handlers are removed on every exit so repeated waits do not pile up on the frame.
            _lightingFrameArrival = null;
            SubPageFrame.Navigated -= loaded;
            SubPageFrame.NavigationFailed -= failed;
            SubPageFrame.NavigationStopped -= stopped;
            SubPageFrame.Unloaded -= unloaded;
        }
    }

    private void RetireLightingFrameArrival()
    {
        _lightingFrameArrival?.TrySetResult(false);
    }

    /// <summary>
    /// True while a tab change is in progress, including its awaited sub-page setup.
    /// </summary>
    internal bool IsSectionTransitionInProgress => _isUpdatingTabs;

    /// <summary>
    /// Called when navigating away from this page.
    /// </summary>
    public async Task OnNavigatedFromAsync()
    {
        // Invalidates every async path still running from this visit of the page.
        _navigationLifetime++;
        RetireLightingFrameArrival();
        _queuedUltraLinkLightingTarget = null;
        // A preserved draft keeps its mounted sub-page for the explicit
        // read-only return.
        if (_preserveDraftForReadOnlyNavigation &&
            SubPageFrame.Content is DeviceLedSubPage)
        {
            // The preserved LED page stays mounted. It was already suspended by
            // PreserveDeviceDraftForReadOnlyNavigation.
            return;
        }
        if (_preserveDraftForReadOnlyNavigation &&
            SubPageFrame.Content is DeviceUltraLinkSubPage retainedUltraLinkPage)
        {
            // The UltraLink page is suspended only now, as the page leaves, and stays mounted for
            // the read-only return.
            await retainedUltraLinkPage.SuspendForRetainedNavigationAsync();
            return;
        }
        // A previous departure is still clearing the frame, so there is nothing more to tear down.
        if (_pendingFrameClear is not null)
        {
            return;
        }

        // Unsubscribe from load tab visibility notifications
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        AbandonHeldSection("The device page closed.");

        await NotifyCurrentSubPageNavigatedFromAsync();
        // The mounted page is notified first, then the retained pages that are not in the frame
        // are shut down and the identity snapshot is discarded.
        await ReleaseRetainedSubPagesAsync();

        if (SubPageFrame.Content is not null)
        {
            _currentTab?.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
            _currentTab = null;
            // The frame clear completes in OnSubPageNavigated only when the frame reports content
            // other than this retiring page. The next OnNavigatedToAsync waits for it.
            _retiringSubPage = SubPageFrame.Content;
            _pendingFrameClear = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            SubPageFrame.Content = null;
        }
    }

    private void AnnounceCheckingFirmware()
    {
        // Raising LiveRegionChanged on the text's automation peer makes screen readers announce
        // it. Nothing is raised while the text is not visible.
        if (CheckingFirmwareText.IsVisible)
        {
            UIElementAutomationPeer
                .CreatePeerForElement(CheckingFirmwareText)
                ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    /// <summary>
    /// Handles view model property changes.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Load tab visibility changes
        if (e.PropertyName is nameof(UnifiedDevicePageViewModel.ShowGeneralCard) or
            nameof(UnifiedDevicePageViewModel.ShowDisplayCard) or
            nameof(UnifiedDevicePageViewModel.ShowLedCard) or
            nameof(UnifiedDevicePageViewModel.ShowPowerCard) or
            nameof(UnifiedDevicePageViewModel.ShowUltraLinkCard) or
            nameof(UnifiedDevicePageViewModel.ShowInputTestCard) or
            nameof(UnifiedDevicePageViewModel.ShowDiagnosticsCard) or
            nameof(UnifiedDevicePageViewModel.IsDisconnected))
        {
            // Several of these properties can change together during a refresh. The debounce
            // collapses them into one tab check.
            DebounceEnsureValidTabSelected();
        }

        // Announce when starting firmware check (screen reader sub-text).
        if (e.PropertyName == nameof(UnifiedDevicePageViewModel.IsCheckingFirmware) &&
            ViewModel.IsCheckingFirmware && IsLoaded)
        {
            // Background priority lets pending binding and layout work finish first, so the
            // visibility check inside sees the updated state.
            Dispatcher.BeginInvoke(AnnounceCheckingFirmware, System.Windows.Threading.DispatcherPriority.Background);
        }

        // Leaving DFU mode re-selects the first visible section.
        if (e.PropertyName == nameof(UnifiedDevicePageViewModel.IsDfuMode))
        {
            var inDfu = ViewModel.IsDfuMode;
            // Only the change out of DFU mode re-selects a tab. Entering DFU, or a repeated false,
            // does nothing here.
            if (_wasDfuMode && !inDfu)
            {
                Dispatcher.BeginInvoke(SelectDefaultTab,
                    System.Windows.Threading.DispatcherPriority.DataBind);
            }
            _wasDfuMode = inDfu;
        }
    }

    /// <summary>
    /// Example: three visibility changes 20 ms apart each cancel the previous delay. Only the last
    /// one reaches EnsureValidTabSelectedAsync, 75 ms after it arrived.
    /// </summary>
    private async void DebounceEnsureValidTabSelected()
    {
        _tabSelectionDebounce?.Cancel();
        _tabSelectionDebounce?.Dispose();
        var debounce = new CancellationTokenSource();
        _tabSelectionDebounce = debounce;
        try
        {
            // The continuation returns to the UI thread because the tab check reads and changes
            // tab state.
            await Task.Delay(
                    TabSelectionDebounceDelay,
                    _timeProvider,
                    debounce.Token)
                .ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Checked again in case cancellation happened after the delay had already completed.
        if (debounce.IsCancellationRequested)
        {
            return;
        }

        await EnsureValidTabSelectedAsync();
    }

    /// <summary>
    /// Order of checks: a held section becoming available wins; with no current tab nothing
    /// changes; a current tab that is still visible stays; otherwise the first visible tab is
    /// selected.
    /// </summary>
    private async Task EnsureValidTabSelectedAsync()
    {
        // While a device section is held, return only to that requested section —
        // never another visible tab.
        if (await TryHonourHeldSectionAsync())
        {
            return;
        }

        if (_currentTab is null)
        {
            return;
        }

        // If the current tab is still visible, keep it
        if (_currentTab.Visibility == Visibility.Visible)
        {
            return;
        }

        // Current tab is hidden, select the best alternative
        await SelectDefaultTabAsync();
    }

    /// <summary>
    /// Handling the request stops ancestors such as the outer ScrollViewer from scrolling whenever
    /// something inside the frame asks to be brought into view.
    /// </summary>
    private void SubPageFrame_OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) =>
        e.Handled = true;

    private void CopyUniqueIdButtonOnClick(object sender, RoutedEventArgs e)
    {
        var uniqueId = ViewModel.SerialNumberDisplay;
        // A null or empty serial number does nothing. Otherwise the copy icon shows a filled
        // checkmark as feedback.
        if (!string.IsNullOrEmpty(uniqueId))
        {
            System.Windows.Clipboard.SetText(uniqueId);
            CopyUniqueIdIcon.SetCurrentValue(Wpf.Ui.Controls.SymbolIcon.SymbolProperty, Wpf.Ui.Controls.SymbolRegular.Checkmark24);
            CopyUniqueIdIcon.SetCurrentValue(Wpf.Ui.Controls.SymbolIcon.FilledProperty, true);

            // The continuation runs on a thread-pool thread, so the icon reset goes through the
            // dispatcher. After 1.5 s it shows the copy icon again.
            Task.Delay(1500).ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                CopyUniqueIdIcon.SetCurrentValue(Wpf.Ui.Controls.SymbolIcon.SymbolProperty, Wpf.Ui.Controls.SymbolRegular.Copy24);
                CopyUniqueIdIcon.SetCurrentValue(Wpf.Ui.Controls.SymbolIcon.FilledProperty, false);
            }));
        }
    }

    private void OpenDeviceLogButtonOnClick(object sender, RoutedEventArgs e)
    {
        // The factory creates the log view model only if the window instance needs one.
        DeviceLogWindow.ShowInstance(() => App.GetService<DeviceLogViewModel>());
    }

    /// <summary>
    /// Handles checked tab selection.
    /// </summary>
    private async void OnSectionTabChecked(object sender, RoutedEventArgs e)
    {
        // Programmatic IsChecked changes made during SelectTabAsync, restore or reset raise
        // Checked too. The _isUpdatingTabs flag keeps them from being treated as user clicks.
        if (_isUpdatingTabs || sender is not ToggleButton clickedTab)
        {
            return;
        }

        RetireLightingFrameArrival();
        _queuedUltraLinkLightingTarget = null;
        // A user click overrides any pending lighting request and any section held for later.
        AbandonHeldSection("Another section was opened.");
        var previousTab = _currentTab;

        _isUpdatingTabs = true;
        try
        {
            if (!await NavigateToSubPageAsync(clickedTab))
            {
                // If the sub-page change is refused, the clicked tab is unchecked and the previous
                // tab checked again.
                RestoreTabSelection(previousTab, clickedTab);
                return;
            }

            // The clicked tab is already checked by the user, so only the previous tab needs
            // unchecking.
            if (_currentTab is not null && !ReferenceEquals(_currentTab, clickedTab))
            {
                _currentTab.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
            }

            _currentTab = clickedTab;
        }
        finally
        {
            _isUpdatingTabs = false;
            // A lighting request queued while the tab was changing is started now that the guard
            // is down.
            DrainUltraLinkLightingTarget();
        }
    }

    /// <summary>
    /// Navigates to the appropriate sub-page based on the selected tab.
    /// </summary>
    private async Task<bool> NavigateToSubPageAsync(ToggleButton tab)
    {
        var currentDevice = ViewModel.DeviceViewModel;
        if (currentDevice is null)
        {
            // Without a device no sub-page can be set up, and the caller restores the previous
            // tab.
            return false;
        }

        // A contextual entry whose target is no longer valid is dropped.
        var pendingContext = _pendingLedEditorContext;
        // A context that has become invalid, or whose editor is unavailable, is discarded, and the
        // whole tab change fails.
        if (pendingContext is not null &&
            (!LedRulePaintingAvailability.IsAvailable ||
             !ContentNavigationRoute.IsValidEditorContext(pendingContext)))
        {
            _pendingLedEditorContext = null;
            return false;
        }

        // A contextual LED entry while this page is already on the LED tab:
        // deliver the context to the live sub-page.
        if (_currentTab == tab &&
            SubPageFrame.Content is DeviceLedSubPage retainedLedPage)
        {
            if (pendingContext is not null)
            {
                _pendingLedEditorContext = null;
                await retainedLedPage.OpenHelpContextAsync(pendingContext);
            }

            retainedLedPage.ViewModel.InsertOfferedRuleSetAsync();
            return true;
        }

        // If already on this tab and sub-page is loaded, skip navigation
        if (_currentTab == tab && SubPageFrame.Content is not null)
        {
            return true;
        }

        Page? subPage = null;

        // Resolve the appropriate sub-page based on tab
        if (tab == GeneralTab)
        {
            subPage = _serviceProvider.GetRequiredService<DeviceGeneralSubPage>();
        }
        else if (tab == LedTab)
        {
            var adapter = ViewModel.DeviceAdapter;
            // Example: a RensaRix adapter, or a SimOs adapter flagged generic, gets
            // RensaRixDeviceLedSubPage. Every other adapter gets the retained LED page if there is
            // one, otherwise a new DeviceLedSubPage.
            var isRaw = adapter is RensaRixUsbDeviceAdapter ||
                        (adapter is SimOsUsbDeviceAdapter simOsAdapter && simOsAdapter.IsGenericDevice);
            subPage = isRaw
                ? _serviceProvider.GetRequiredService<RensaRixDeviceLedSubPage>()
                : _retainedLedSubPage ?? _serviceProvider.GetRequiredService<DeviceLedSubPage>();
        }
        else if (tab == DisplayTab)
        {
            subPage = _serviceProvider.GetRequiredService<DeviceDisplaySubPage>();
        }
        else if (tab == PowerTab)
        {
            subPage = _serviceProvider.GetRequiredService<DevicePowerSubPage>();
        }
        else if (tab == UltraLinkTab)
        {
            subPage = _retainedUltraLinkSubPage ??
                      _serviceProvider.GetRequiredService<DeviceUltraLinkSubPage>();
        }
        else if (tab == InputTestTab)
        {
            subPage = _serviceProvider.GetRequiredService<DeviceInputTestSubPage>();
        }
        else if (tab == DiagnosticsTab)
        {
            subPage = _serviceProvider.GetRequiredService<DeviceDiagnosticsSubPage>();
        }
        else if (tab == FirmwareTab)
        {
            subPage = _serviceProvider.GetRequiredService<DeviceFirmwareSubPage>();
        }

        // A tab with no mapping here fails, and the previous tab is restored.
        if (subPage is null)
        {
            return false;
        }

        var navigationLifetime = _navigationLifetime;
        var outgoingPage = SubPageFrame.Content;
        // Retained-section handling needs a non-blank initialised id equal to the current device's
        // id. This keeps LED and UltraLink pages from crossing devices.
        var sameRetainedDeviceIdentity =
            !string.IsNullOrWhiteSpace(_initializedDeviceId) &&
            string.Equals(
                _initializedDeviceId,
                ViewModel.DeviceViewModel!.DeviceId,
                StringComparison.Ordinal);
        // LED to UltraLink on the same device keeps the LED page and its draft. UltraLink to LED
        // keeps the UltraLink page.
        var switchingRetainedSections =
            sameRetainedDeviceIdentity &&
            tab == UltraLinkTab &&
            SubPageFrame.Content is DeviceLedSubPage;
        var returningRetainedSections =
            sameRetainedDeviceIdentity &&
            tab == LedTab &&
            SubPageFrame.Content is DeviceUltraLinkSubPage;
        // Resuming applies only when the LED page to show is exactly the retained instance.
        var resumedLedPage = returningRetainedSections &&
            ReferenceEquals(subPage, _retainedLedSubPage);
        // If the snapshot no longer matches the live device, adapter, transport, wheel or
        // generation, retained pages must not be moved.
        if ((switchingRetainedSections || returningRetainedSections) &&
            !IsRetainedDeviceCurrent())
        {
            return false;
        }
        if (switchingRetainedSections)
        {
            if (SubPageFrame.Content is DeviceLedSubPage suspendedLedPage)
            {
                // The snapshot is taken only once, so repeated switches keep comparing against the
                // first captured identity.
                CaptureRetainedDeviceIdentity();
                // No unsaved-changes prompt here: the LED draft is suspended and kept, not
                // discarded.
                suspendedLedPage.ViewModel.SuspendForReadOnlyNavigation();
                _retainedLedSubPage = suspendedLedPage;
            }
        }
        else if (returningRetainedSections)
        {
            if (SubPageFrame.Content is DeviceUltraLinkSubPage retainedUltraLinkPage)
            {
                CaptureRetainedDeviceIdentity();
                try
                {
                    await retainedUltraLinkPage.SuspendForRetainedNavigationAsync();
                }
                catch (Exception exception)
                {
                    _logger.LogError(
                        "UltraLink section cleanup failed: {Error}",
                        exception);
                    return false;
                }
                // The suspend awaited, so identity, lifetime, device and frame content are checked
                // again before anything is swapped.
                if (!IsRetainedDeviceCurrent() ||
                    navigationLifetime != _navigationLifetime ||
                    !ReferenceEquals(ViewModel.DeviceViewModel, currentDevice) ||
                    !ReferenceEquals(
                        SubPageFrame.Content,
                        retainedUltraLinkPage))
                {
                    return false;
                }
                if (resumedLedPage &&
                    !((DeviceLedSubPage)subPage).ViewModel
                        .ResumeFromReadOnlyNavigation())
                {
                    return false;
                }
                // The UltraLink page becomes the retained one, and the LED page stops being
                // retained because it is about to be shown.
                _retainedUltraLinkSubPage = retainedUltraLinkPage;
                _retainedLedSubPage = null;
            }
        }
        else if (!await TryLeaveCurrentSubPageAsync())
        {
            return false;
        }

        // The new sub-page receives the device before it enters the frame. A resumed LED page is
        // skipped because its state already belongs to this device.
        if (!resumedLedPage &&
            subPage is INavigationParameterAware parameterAwareSubPage)
        {
            try
            {
                await parameterAwareSubPage.OnNavigatedToAsync(currentDevice);
            }
            catch (Exception exception)
            {
                // An UltraLink page that fails to initialise is torn down and reported as a failed
                // tab change. Failures from any other sub-page propagate to the caller.
                if (subPage is DeviceUltraLinkSubPage failedUltraLinkPage)
                {
                    try
                    {
                        await failedUltraLinkPage.OnNavigatedFromAsync();
                    }
                    catch (Exception cleanupException)
                    {
                        _logger.LogError(
                            "UltraLink section cleanup failed: {Error}",
                            cleanupException);
                    }
                    _logger.LogError(
                        "UltraLink section initialization failed: {Error}",
                        exception);
                    return false;
                }
                throw;
            }
            // If anything moved during initialisation, the new page is not shown. A detached
            // UltraLink page is shut down so it does not stay half-started.
            if (navigationLifetime != _navigationLifetime ||
                !ReferenceEquals(ViewModel.DeviceViewModel, currentDevice) ||
                !ReferenceEquals(SubPageFrame.Content, outgoingPage) ||
                !IsRetainedDeviceCurrent())
            {
                if (subPage is DeviceUltraLinkSubPage detachedUltraLinkPage)
                {
                    await detachedUltraLinkPage.OnNavigatedFromAsync();
                }
                return false;
            }
        }

        // The section is recorded before Navigate. Navigate returns false when the frame cancels
        // the navigation, and the lighting wait is then released so it does not block.
        ViewModel.SelectedSection = GetTabSection(tab);
        if (!SubPageFrame.Navigate(subPage))
        {
            RetireLightingFrameArrival();
            return false;
        }

        // The context is cleared only after the LED page has opened it.
        if (subPage is DeviceLedSubPage ledSubPage &&
            _pendingLedEditorContext is { } deliveredContext)
        {
            await ledSubPage.OpenHelpContextAsync(deliveredContext);
            _pendingLedEditorContext = null;
        }

        // Every LED page shown through this path, new or resumed, gets the
        // InsertOfferedRuleSetAsync call.
        if (subPage is DeviceLedSubPage intakeDestinationPage)
        {
            intakeDestinationPage.ViewModel.InsertOfferedRuleSetAsync();
        }

        return true;
    }

    /// <summary>
    /// All conditions must hold: the editor is available, the context is valid, the device id is
    /// non-blank and equal to the context's id, and the adapter is supported. A page already
    /// initialised must also be on that same device; a fresh page, with a null id, accepts any
    /// device.
    /// </summary>
    internal bool IsValidContextualTarget(DeviceLedNavigationTarget target) =>
        LedRulePaintingAvailability.IsAvailable &&
        ContentNavigationRoute.IsValidEditorContext(target.Context) &&
        !string.IsNullOrWhiteSpace(target.Device.DeviceId) &&
        string.Equals(
            target.Device.DeviceId,
            target.Context.DeviceId,
            StringComparison.Ordinal) &&
        IsSupportedContextualDevice(target.Device) &&
        (_initializedDeviceId is null ||
         string.Equals(
             _initializedDeviceId,
             target.Device.DeviceId,
             StringComparison.Ordinal));

    /// <summary>
    /// Only UltraLink targets pass. The target must be the very DeviceViewModel instance in use,
    /// with the initialised id and an unchanged retained identity. A section that is not available
    /// yet still qualifies if it may become available.
    /// </summary>
    internal bool IsValidDeviceSectionTarget(DevicePageNavigationTarget target) =>
        target.Section == DevicePageSection.UltraLink &&
        !string.IsNullOrWhiteSpace(target.Device.DeviceId) &&
        ReferenceEquals(target.Device, ViewModel.DeviceViewModel) &&
        string.Equals(
            target.Device.DeviceId,
            _initializedDeviceId,
            StringComparison.Ordinal) &&
        IsRetainedDeviceCurrent() &&
        (DevicePageSectionAvailability.IsAvailable(
            target.Section,
            target.Device,
            ViewModel.DeviceAdapter) ||
         DevicePageSectionAvailability.MayBecomeAvailable(
            target.Section,
            target.Device,
            ViewModel.DeviceAdapter));

    /// <summary>
    /// An adapter id that resolves to no adapter, or to any other adapter type, does not match the
    /// pattern and is rejected.
    /// </summary>
    private bool IsSupportedContextualDevice(DeviceViewModel device) =>
        // Tests construct the page without a device manager service.
        _deviceManagerService is null ||
        _deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId) is
            RensaRixUsbDeviceAdapter or SimOsUsbDeviceAdapter { IsGenericDevice: true };

    internal void NavigateToContentFallback(
        ContentArticleListFallbackReason? reason = null)
    {
        // With no explicit reason, the reason depends on whether LED rule painting is available:
        // the device section was unavailable, or the editor itself was.
        _navigationService.Navigate(
            typeof(ContentArticleListPage),
            new ContentArticleListNavigationTarget(
                reason ??
                (LedRulePaintingAvailability.IsAvailable
                    ? ContentArticleListFallbackReason.DeviceSectionUnavailable
                    : ContentArticleListFallbackReason.EditorUnavailable)));
    }

    /// <summary>
    /// Resets scroll position when a new sub-page is displayed.
    /// </summary>
    private void OnSubPageNavigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
    {
        SubPageScrollViewer.ScrollToTop();

        // Completes the frame clear started by OnNavigatedFromAsync once the frame reports any
        // content other than the page being retired, including the null content that follows the
        // clear.
        if (_pendingFrameClear is { } pending &&
            !ReferenceEquals(e.Content, _retiringSubPage))
        {
            _pendingFrameClear = null;
            _retiringSubPage = null;
            pending.TrySetResult();
        }
        // Emptying the journal after each navigation means the frame cannot go back to an earlier
        // sub-page.
        while (SubPageFrame.CanGoBack)
        {
            SubPageFrame.RemoveBackEntry();
        }
    }

    /// <summary>
    /// Selects the default tab based on device state.
    /// </summary>
    private async void SelectDefaultTab()
    {
        // Async void wrapper so the method can be queued through Dispatcher.BeginInvoke.
        await SelectDefaultTabAsync();
    }

    private async Task SelectDefaultTabAsync()
    {
        var defaultTab = GetFirstVisibleTab();
        if (defaultTab is null)
        {
            // With every tab hidden, the current selection is left as it is.
            return;
        }

        await SelectTabAsync(defaultTab);
    }

    /// <summary>
    /// Selects a requested section: its tab when it can be offered; the
    /// visible default, with the section held, when it may become available;
    /// otherwise the visible default.
    /// </summary>
    private async Task SelectRequestedTabAsync(DevicePageSection requestedSection)
    {
        var requestedTab = GetSectionTab(requestedSection);
        if (requestedTab is not null && IsSectionAvailable(requestedSection))
        {
            // An available section clears any hold and opens its tab directly.
            _heldSection = null;
            await SelectTabAsync(requestedTab);
            return;
        }

        if (requestedTab is not null && MaySectionBecomeAvailable(requestedSection))
        {
            // Example: UltraLink requested while the device may offer it later. The section is
            // held, the first visible tab opens now, and the debounced check switches to UltraLink
            // once it is available.
            _heldSection = requestedSection;
            DebounceEnsureValidTabSelected();
            _logger.LogInformation("Holding the return to the {Section} section until the device offers it.", requestedSection);
            await SelectDefaultTabAsync();
            return;
        }

        // A section that cannot become available is dropped and logged, and the page falls back to
        // the first visible tab.
        DropHeldSection(requestedSection, "The section is unavailable.");
        await SelectDefaultTabAsync();
    }

    /// <summary>
    /// Selects a held section once it becomes available; drops the hold when
    /// it can no longer become available.
    /// </summary>
    private async Task<bool> TryHonourHeldSectionAsync()
    {
        if (_heldSection is not { } requestedSection)
        {
            return false;
        }

        var requestedTab = GetSectionTab(requestedSection);
        if (requestedTab is not null && IsSectionAvailable(requestedSection))
        {
            _heldSection = null;
            _logger.LogInformation("Returning to the held {Section} section.", requestedSection);
            await SelectTabAsync(requestedTab);
            return true;
        }

        // While the section may still become available, the hold stays. Returning false lets the
        // normal visibility check run.
        if (!MaySectionBecomeAvailable(requestedSection))
        {
            DropHeldSection(requestedSection, "The section is unavailable.");
        }

        return false;
    }

    /// <summary>
    /// Both availability checks return false when no device is set.
    /// </summary>
    private bool IsSectionAvailable(DevicePageSection section)
    {
        var device = ViewModel.DeviceViewModel;
        return device is not null &&
               DevicePageSectionAvailability.IsAvailable(section, device, ViewModel.DeviceAdapter);
    }

    private bool MaySectionBecomeAvailable(DevicePageSection section)
    {
        var device = ViewModel.DeviceViewModel;
        return device is not null &&
               DevicePageSectionAvailability.MayBecomeAvailable(section, device, ViewModel.DeviceAdapter);
    }

    private void AbandonHeldSection(string reason)
    {
        if (_heldSection is { } section)
        {
            DropHeldSection(section, reason);
        }
    }

    private void DropHeldSection(DevicePageSection section, string reason)
    {
        _heldSection = null;
        _logger.LogInformation(
            "Dropping the return to the {Section} section. {Reason}", section, reason);
    }

    /// <summary>
    /// Inverse of GetSectionTab. An unknown button maps to null.
    /// </summary>
    private DevicePageSection? GetTabSection(ToggleButton tab)
    {
        if (tab == GeneralTab) return DevicePageSection.General;
        if (tab == LedTab) return DevicePageSection.Led;
        if (tab == DisplayTab) return DevicePageSection.Display;
        if (tab == PowerTab) return DevicePageSection.Power;
        if (tab == UltraLinkTab) return DevicePageSection.UltraLink;
        if (tab == InputTestTab) return DevicePageSection.InputTest;
        if (tab == DiagnosticsTab) return DevicePageSection.Diagnostics;
        if (tab == FirmwareTab) return DevicePageSection.Firmware;
        return null;
    }

    private ToggleButton? GetSectionTab(DevicePageSection section)
    {
        return section switch
        {
            DevicePageSection.General => GeneralTab,
            DevicePageSection.Led => LedTab,
            DevicePageSection.Display => DisplayTab,
            DevicePageSection.Power => PowerTab,
            DevicePageSection.UltraLink => UltraLinkTab,
            DevicePageSection.InputTest => InputTestTab,
            DevicePageSection.Diagnostics => DiagnosticsTab,
            DevicePageSection.Firmware => FirmwareTab,
            _ => null
        };
    }

    private async Task SelectTabAsync(ToggleButton tab)
    {
        var previousTab = _currentTab;
        // Set before navigating so the IsChecked change below, and any click during the awaited
        // setup, does not re-enter OnSectionTabChecked.
        _isUpdatingTabs = true;
        try
        {
            if (!await NavigateToSubPageAsync(tab))
            {
                RestoreTabSelection(previousTab, tab);
                return;
            }

            if (_currentTab is not null && !ReferenceEquals(_currentTab, tab))
            {
                _currentTab.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
            }

            // Unlike a user click, a programmatic selection must check the tab itself.
            tab.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            _currentTab = tab;
        }
        finally
        {
            _isUpdatingTabs = false;
            DrainUltraLinkLightingTarget();
        }
    }

    /// <summary>
    /// Gets the first visible tab.
    /// </summary>
    private ToggleButton? GetFirstVisibleTab()
    {
        // Fixed order: General, Led, Display, Power, UltraLink, InputTest, Diagnostics, Firmware.
        // The first visible one is the default.
        if (GeneralTab.Visibility == Visibility.Visible) return GeneralTab;
        if (LedTab.Visibility == Visibility.Visible) return LedTab;
        if (DisplayTab.Visibility == Visibility.Visible) return DisplayTab;
        if (PowerTab.Visibility == Visibility.Visible) return PowerTab;
        if (UltraLinkTab.Visibility == Visibility.Visible) return UltraLinkTab;
        if (InputTestTab.Visibility == Visibility.Visible) return InputTestTab;
        if (DiagnosticsTab.Visibility == Visibility.Visible) return DiagnosticsTab;
        return FirmwareTab.Visibility == Visibility.Visible ? FirmwareTab : null;
    }

    public bool HasUnsavedLedDraft
    {
        get
        {
            // A retained LED page counts as well as a mounted one, so a suspended LED draft is
            // still reported.
            var ledSubPage = SubPageFrame.Content as DeviceLedSubPage ?? _retainedLedSubPage;
            return ledSubPage is not null && ledSubPage.ViewModel.HasUnsavedChanges;
        }
    }

    public bool HasUnsavedDeviceDraft
    {
        get
        {
            // Covers the LED draft, a shown display page with changes, and an UltraLink lighting
            // draft on a mounted or retained page.
            if (HasUnsavedLedDraft ||
                (SubPageFrame.Content as DeviceDisplaySubPage)?.ViewModel.HasUnsavedChanges == true)
            {
                return true;
            }

            var ultraLinkPage = SubPageFrame.Content as DeviceUltraLinkSubPage ?? _retainedUltraLinkSubPage;
            return ultraLinkPage?.ViewModel.HasLightingDraft == true;
        }
    }

    public async Task<bool> CanNavigateAwayAsync()
    {
        // The pages are asked in order: LED, UltraLink, Display, Firmware. The first refusal ends
        // the check, and later pages are not asked.
        var ledSubPage = SubPageFrame.Content as DeviceLedSubPage ?? _retainedLedSubPage;
        if (ledSubPage is not null && !(await ledSubPage.CanNavigateAwayAsync()))
        {
            return false;
        }

        var ultraLinkSubPage = SubPageFrame.Content as DeviceUltraLinkSubPage ?? _retainedUltraLinkSubPage;
        if (ultraLinkSubPage is not null && !(await ultraLinkSubPage.CanNavigateAwayAsync()))
        {
            return false;
        }

        if (SubPageFrame.Content is DeviceDisplaySubPage displaySubPage &&
            !(await displaySubPage.CanNavigateAwayAsync()))
        {
            return false;
        }

        if (SubPageFrame.Content is DeviceFirmwareSubPage firmwareSubPage &&
            !(await firmwareSubPage.CanNavigateAwayAsync()))
        {
            return false;
        }

        return true;
    }

    public bool PreserveDeviceDraftForReadOnlyNavigation()
    {
        // The LED draft is suspended here. An UltraLink page is suspended later, in
        // OnNavigatedFromAsync. Any other page returns false and leaves the flag unchanged.
        if (SubPageFrame.Content is DeviceLedSubPage ledSubPage)
        {
            CaptureRetainedDeviceIdentity();
            _preserveDraftForReadOnlyNavigation = true;
            ledSubPage.ViewModel.SuspendForReadOnlyNavigation();
            return true;
        }
        if (SubPageFrame.Content is DeviceUltraLinkSubPage)
        {
            CaptureRetainedDeviceIdentity();
            _preserveDraftForReadOnlyNavigation = true;
            return true;
        }
        return false;
    }

    internal void PrepareForAutomaticRemoval()
    {
        // Only a mounted or retained LED page is prepared; otherwise nothing is flagged.
        var ledSubPage = SubPageFrame.Content as DeviceLedSubPage ?? _retainedLedSubPage;
        if (ledSubPage is null)
        {
            return;
        }
        ledSubPage.ViewModel.SuspendForDeviceRemoval();
        _automaticRemovalNavigationPending = true;
    }

    internal bool ConsumeAutomaticRemovalNavigation()
    {
        // Read-once: a second call returns false until the flag is set again.
        var pending = _automaticRemovalNavigationPending;
        _automaticRemovalNavigationPending = false;
        return pending;
    }

    internal void ExpectRetainedNavigationReplay(object parameter)
    {
        _retainedNavigationReplayParameter = parameter;
        _retainedNavigationReplayPending = true;
    }

    internal void CancelRetainedNavigationReplay()
    {
        _retainedNavigationReplayParameter = null;
        _retainedNavigationReplayPending = false;
    }

    public async Task CancelReadOnlyNavigationPreservationAsync()
    {
        if (!_preserveDraftForReadOnlyNavigation)
        {
            return;
        }

        // Cleared before the call so OnNavigatedFromAsync takes its full teardown path instead of
        // keeping the mounted page.
        _preserveDraftForReadOnlyNavigation = false;
        await OnNavigatedFromAsync();
    }

    internal async Task<bool> ResumeRetainedDraftAsync(
        ContentLedEditorContext? context,
        DevicePageSection? requestedSection,
        Func<bool> isCurrentNavigation,
        DevicePageNavigationTarget? lightingTarget = null)
    {
        // The caller's callback is checked again after every await. Preservation must still be
        // active and the snapshot still current.
        if (!_preserveDraftForReadOnlyNavigation || !isCurrentNavigation())
        {
            return false;
        }
        if (!IsRetainedDeviceCurrent())
        {
            return false;
        }
        DeviceLedSubPage? resumedLedPage = null;
        DeviceUltraLinkSubPage? resumedUltraLinkPage = null;
        if (SubPageFrame.Content is DeviceLedSubPage ledSubPage)
        {
            // A context on an LED page must be valid for the current device and openable by that
            // page. Otherwise nothing is resumed.
            if (context is not null &&
                (ViewModel.DeviceViewModel is not { } resumedDevice ||
                 !IsValidContextualTarget(
                     new DeviceLedNavigationTarget(resumedDevice, context)) ||
                 !ledSubPage.CanOpenHelpContext(context)))
            {
                return false;
            }
            if (!ledSubPage.ViewModel.ResumeFromReadOnlyNavigation())
            {
                return false;
            }
            resumedLedPage = ledSubPage;
            if (context is not null && !await ledSubPage.OpenHelpContextAsync(context))
            {
                // If the context fails to open after resuming, the draft is suspended again so the
                // preserved state is unchanged.
                ledSubPage.ViewModel.SuspendForReadOnlyNavigation();
                return false;
            }
        }
        else if (SubPageFrame.Content is DeviceUltraLinkSubPage ultraLinkPage &&
                 context is null &&
                 ViewModel.DeviceViewModel is { } resumedDevice)
        {
            try
            {
                await ultraLinkPage.OnNavigatedToAsync(resumedDevice);
            }
            catch
            {
                // On failure the page goes back to its suspended retained state before the
                // exception propagates.
                await ultraLinkPage.SuspendForRetainedNavigationAsync();
                throw;
            }
            resumedUltraLinkPage = ultraLinkPage;
        }
        else
        {
            return false;
        }

        // If the navigation became stale during resume, whichever page was resumed is suspended
        // again.
        if (!isCurrentNavigation() || !IsRetainedDeviceCurrent())
        {
            resumedLedPage?.ViewModel.SuspendForReadOnlyNavigation();
            if (resumedUltraLinkPage is not null)
            {
                await resumedUltraLinkPage.SuspendForRetainedNavigationAsync();
            }
            return false;
        }

        // Switching to another requested section counts as success if that section is now selected
        // or held for later.
        if (requestedSection is { } section &&
            section != ViewModel.SelectedSection)
        {
            await SelectRequestedTabAsync(section);
            if (!isCurrentNavigation() ||
                !IsRetainedDeviceCurrent() ||
                (ViewModel.SelectedSection != section && _heldSection != section))
            {
                resumedLedPage?.ViewModel.SuspendForReadOnlyNavigation();
                if (resumedUltraLinkPage is not null &&
                    ReferenceEquals(
                        resumedUltraLinkPage,
                        SubPageFrame.Content))
                {
                    await resumedUltraLinkPage.SuspendForRetainedNavigationAsync();
                }
                return false;
            }
        }
        // Lighting opens only when requested and only on the UltraLink page now in the frame.
        if (lightingTarget?.OpenUltraLinkLighting == true &&
            isCurrentNavigation() &&
            IsRetainedDeviceCurrent() &&
            SubPageFrame.Content is DeviceUltraLinkSubPage focusedPage)
        {
            await focusedPage.ViewModel.OpenLightingFromNavigationAsync(
                lightingTarget.UltraLinkLightingGroupId);
            if (!isCurrentNavigation() ||
                !IsRetainedDeviceCurrent())
            {
                await focusedPage.SuspendForRetainedNavigationAsync();
                return false;
            }
        }
        // Preservation ends only on full success. Every failed path leaves it set.
        _preserveDraftForReadOnlyNavigation = false;
        return true;
    }

    /// <summary>
    /// Refused leaves return false before anything is notified or released.
    /// </summary>
    private async Task<bool> TryLeaveCurrentSubPageAsync()
    {
        if (!await CanNavigateAwayAsync())
        {
            return false;
        }

        await NotifyCurrentSubPageNavigatedFromAsync();
        await ReleaseRetainedSubPagesAsync();
        return true;
    }

    private async Task ReleaseRetainedSubPagesAsync()
    {
        // Retained pages not shown in the frame are shut down here. The mounted one is handled by
        // its own departure.
        if (_retainedLedSubPage is { } retainedLedPage &&
            !ReferenceEquals(retainedLedPage, SubPageFrame.Content))
        {
            await retainedLedPage.OnNavigatedFromAsync();
        }
        if (_retainedUltraLinkSubPage is { } retainedUltraLinkPage &&
            !ReferenceEquals(retainedUltraLinkPage, SubPageFrame.Content))
        {
            retainedUltraLinkPage.ReleaseRetainedState();
        }
        // Clearing the snapshot lets the next retained switch capture a fresh identity.
        _retainedLedSubPage = null;
        _retainedUltraLinkSubPage = null;
        _retainedDraftDevice = null;
        _retainedDraftAdapter = null;
        _retainedDraftUsbDevice = null;
        _retainedDraftWheel = null;
        _retainedDraftGeneration = 0;
    }

    private void CaptureRetainedDeviceIdentity()
    {
        // The first capture wins, so later calls cannot overwrite an earlier identity with a
        // changed one.
        if (_retainedDraftDevice is not null)
        {
            return;
        }
        _retainedDraftDevice = ViewModel.DeviceViewModel;
        _retainedDraftAdapter = ViewModel.DeviceAdapter;
        _retainedDraftUsbDevice = ViewModel.DeviceAdapter?.Device;
        _retainedDraftWheel = ViewModel.DeviceAdapter?.Wheel;
        _retainedDraftGeneration = ViewModel.DeviceAdapter?.ConnectionGeneration ?? 0;
    }

    private bool IsRetainedDeviceCurrent()
    {
        if (_retainedDraftDevice is null)
        {
            // With no snapshot there is nothing retained to protect, so the check passes.
            return true;
        }
        // The device, adapter and transport device must be the same instances, the generation must
        // be equal, and the wheel is compared with Equals.
        return ReferenceEquals(_retainedDraftDevice, ViewModel.DeviceViewModel) &&
               ReferenceEquals(_retainedDraftAdapter, ViewModel.DeviceAdapter) &&
               ReferenceEquals(
                   _retainedDraftUsbDevice,
                   ViewModel.DeviceAdapter?.Device) &&
               _retainedDraftGeneration ==
               (ViewModel.DeviceAdapter?.ConnectionGeneration ?? 0) &&
               Equals(_retainedDraftWheel, ViewModel.DeviceAdapter?.Wheel);
    }

    private async Task NotifyCurrentSubPageNavigatedFromAsync()
    {
        if (SubPageFrame.Content is INavigationAware navigationAware)
        {
            // Only sub-pages that implement INavigationAware receive the notification.
            await navigationAware.OnNavigatedFromAsync();
        }
    }

    private static void RestoreTabSelection(ToggleButton? previousTab, ToggleButton rejectedTab)
    {
        // Example: re-selecting the current tab fails, so previous and rejected are the same
        // button and it stays checked. A different rejected tab is unchecked and the previous tab
        // rechecked.
        if (!ReferenceEquals(previousTab, rejectedTab))
        {
            rejectedTab.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
        }

        previousTab?.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
    }
}
