using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Microsoft.Extensions.Logging;
using SimOs.Core;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Core.Display.IdleScreens;
using SimOs.Core.Devices.Core;
using SimOs.Core.Display;
using SimOs.Core.Display.Preview;
using SimOs.Core.Display.Profiles;
using SimOs.Core.Devices.Persistence;
using static SimOs.Core.Display.UsbTreeWalker;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Core.Logging;
using SimOs.Core.Troubleshooting;
using SimOs.Models.Enums;
using SimOs.Services;
using SimOs.Resources.Strings;
using SimOs.Resources;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

/// <summary>
/// Per-device display sub-page: screen ownership and takeover, idle screens
/// and the dashboard preview.
/// </summary>
[ServiceRegistration]
public partial class DeviceDisplaySubPageViewModel : ViewModelBase
{
    /// <summary>True when the selected device's LED source is <see cref="LedSourceMode.ForceSimHub"/>.</summary>
    public bool IsLedSourceSimHub =>
        Ownership?.LedSource == Models.Enums.LedSourceMode.ForceSimHub;

    /// <summary>
    /// Specific info message for the SimHub-has-screen infobar, depending on
    /// how SimHub came to hold the screen.
    /// </summary>
    public string SimHubHasScreenMessage =>
        Ownership?.Screen == ScreenOwner.SimHubOnAuto
            ? DeviceDisplayStrings.SimHubHasScreen_Auto_Message
            : Ownership?.Screen == ScreenOwner.SimHubOnSimOs
                ? DeviceDisplayStrings.SimHubHasScreen_SimOs_Message
                : DeviceDisplayStrings.SimHubHasScreen_Message;

    /// <summary>
    /// True when the screen-take action is on offer — the device resolves to
    /// the SimOS source and doesn't own the screen, but it can be claimed
    /// (nobody is using it, or SimHub's screen was forced off by the user).
    /// </summary>
    public bool ShowTakeDisplayFromSimHubAction =>
        DeviceAdapter != null
        && !IsLedSourceSimHub
        && TakeoverState != DisplayTakeoverState.InProgress
        && (IsScreenHeldBySimHub || (Ownership?.ScreenSuppressed == true) || IsDisplayInUse);

    /// <summary>The screen-take action's label, or null when the action isn't on offer.</summary>
    public string TakeDisplayFromSimHubActionText =>
        ShowTakeDisplayFromSimHubAction
            ? DeviceDisplayStrings.DisplayGaveUp_InUse_Action
            : null;

    /// <summary>Takes the device's screen from SimHub without changing its input source.</summary>
    [RelayCommand(CanExecute = nameof(ShowTakeDisplayFromSimHubAction))]
    private Task TakeDisplayFromSimHubAsync() =>
        RunTakeoverAsync(adapter => adapter.RestoreDashboardPresenterForSimOsAsync());

    /// <summary>
    /// True when the screen-take action can switch the LED source to SimOS —
    /// the LED otherwise stays on the SimHub source and can't show the dashboard.
    /// </summary>
    public bool ShowSwitchLedSourceToSimOsAction =>
        IsLedSourceSimHub && TakeoverState != DisplayTakeoverState.InProgress;

    /// <summary>
    /// Switches the device's LED source to SimOS, then runs the SimHub setup
    /// check — same result and prompt as choosing SimOS in the LED-source
    /// selector.
    /// </summary>
    [RelayCommand(CanExecute = nameof(ShowSwitchLedSourceToSimOsAction))]
    private async Task SwitchLedSourceToSimOsAsync()
    {
        // Both the device and a switcher are needed; without either the command does nothing, and
        // no takeover status is shown.
        if (DeviceAdapter is not { } adapter
            || (_ledSourceSwitcher ?? App.GetService<ILedSourceSwitcher>()) is not { } switcher)
        {
            return;
        }

        // The device is captured before the switch, so the setup check below runs for that device
        // even if the selection changes while the switch is awaited.
        await RunTakeoverAsync(target =>
            switcher.SwitchAsync(target.Id, LedSourceMode.ForceSimOs));

        // The check runs even when the switch threw, because RunTakeoverAsync catches the error
        // and does not rethrow it.
        var prompt = _ledSourceSetupCheckPrompt ?? App.GetService<ILedSourceSetupCheckPrompt>();
        if (prompt != null)
        {
            // Runs on the state the switch produced.
            await prompt.CheckAfterSwitchAsync(adapter.Id, LedSourceMode.ForceSimOs);
        }
    }

    /// <summary>True when the SimHub-has-screen bar should be shown.</summary>
    public bool ShowSimHubHasScreenBar =>
        (IsScreenHeldBySimHub || IsLedSourceSimHub) && !IsTakeoverBlockingOtherBanners;

    /// <summary>True when the gave-up bar should be shown (process gave up but NOT because of SimHub).</summary>
    public bool ShowDisplayGaveUpBar =>
        DisplayProcessGaveUp && !IsScreenHeldBySimHub && !IsTakeoverBlockingOtherBanners;

    /// <summary>
    /// The screen-banner's action — switching the LED source when the LED
    /// forces SimHub (a screen take can't fix that), otherwise taking the
    /// screen.
    /// </summary>
    public string SimHubScreenActionText =>
        IsLedSourceSimHub
            ? DeviceDisplayStrings.SimHubHasScreen_SwitchToSimOs_Action
            : TakeDisplayFromSimHubActionText;

    /// <summary>See <see cref="SimHubScreenActionText"/>.</summary>
    public IAsyncRelayCommand SimHubScreenActionCommand =>
        IsLedSourceSimHub
            ? SwitchLedSourceToSimOsCommand
            : TakeDisplayFromSimHubCommand;

    /// <summary>
    /// The state of the screen-take operation — <see cref="DisplayTakeoverState.None"/>
    /// when idle; the inline status follows it.
    /// </summary>
    [ObservableProperty]
    private DisplayTakeoverState _takeoverState = DisplayTakeoverState.None;

    /// <summary>When the last take failed: why (<see cref="DisplayUnavailableReason.None"/> otherwise).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TakeoverStatusMessage))]
    private DisplayUnavailableReason _takeoverFailureReason = DisplayUnavailableReason.None;

    /// <summary>Whether the takeover status infobar is open.</summary>
    public bool IsTakeoverStatusOpen
    {
        // The status bar is open in every state except None, including after a take that
        // succeeded.
        get => TakeoverState != DisplayTakeoverState.None;
        set
        {
            // Closing is ignored while a take is in progress, so the bar can't be dismissed in the
            // middle of one; a closed Taken or Failed state goes back to None.
            if (!value && TakeoverState != DisplayTakeoverState.InProgress)
            {
                TakeoverState = DisplayTakeoverState.None;
            }
        }
    }

    /// <summary>True when the status can be dismissed by the user (not while in progress).</summary>
    public bool IsTakeoverStatusClosable => TakeoverState != DisplayTakeoverState.InProgress;

    /// <summary>The takeover status infobar's title (empty when idle).</summary>
    public string TakeoverStatusTitle => TakeoverState switch
    {
        DisplayTakeoverState.InProgress => DeviceDisplayStrings.Takeover_InProgress_Title,
        DisplayTakeoverState.Taken => DeviceDisplayStrings.Takeover_Taken_Title,
        DisplayTakeoverState.Failed => DeviceDisplayStrings.Takeover_Failed_Title,
        _ => string.Empty,
    };

    /// <summary>The takeover status message — per failure reason where it matters.</summary>
    public string TakeoverStatusMessage
    {
        get
        {
            return TakeoverState switch
            {
                DisplayTakeoverState.InProgress => DeviceDisplayStrings.Takeover_InProgress_Message,
                DisplayTakeoverState.Failed => TakeoverFailureReason switch
                {
                    DisplayUnavailableReason.NotConnected => DeviceDisplayStrings.Takeover_Failed_NotConnected_Message,
                    DisplayUnavailableReason.InUse => DeviceDisplayStrings.Takeover_Failed_InUse_Message,
                    _ => DeviceDisplayStrings.Takeover_Failed_Message,
                },
                _ => string.Empty,
            };
        }
    }

    /// <summary>The takeover status infobar's severity — informational, success or error.</summary>
    public InfoBarSeverity TakeoverStatusSeverity => TakeoverState switch
    {
        DisplayTakeoverState.Taken => InfoBarSeverity.Success,
        DisplayTakeoverState.Failed => InfoBarSeverity.Error,
        _ => InfoBarSeverity.Informational,
    };

    /// <summary>
    /// The status infobar's action: the screen-banner's option, but only when
    /// the take just failed — while in progress or taken there's nothing to
    /// do.
    /// </summary>
    public string TakeoverStatusActionText =>
        TakeoverState == DisplayTakeoverState.Failed ? SimHubScreenActionText : null;

    /// <summary>True while a take is running or has just failed — the inline status gets the top slot.</summary>
    private bool IsTakeoverBlockingOtherBanners =>
        TakeoverState is DisplayTakeoverState.InProgress or DisplayTakeoverState.Failed;

    /// <summary>Runs a takeover operation while the inline status tracks it.</summary>
    private async Task RunTakeoverAsync(Func<IUsbDeviceAdapter, Task> takeover)
    {
        if (DeviceAdapter is not { } adapter)
        {
            return;
        }

        // Setting InProgress first hides both take actions and makes the status bar unclosable, so
        // the same take can't be started twice.
        TakeoverState = DisplayTakeoverState.InProgress;

        // Exceptions are logged and not rethrown, so the verdict below is still read from the
        // presenter state and a thrown take ends as Failed rather than leaving the status stuck at
        // InProgress.
        try
        {
            await takeover(adapter);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Taking the {0} screen failed: {1}", adapter.Id, ex.Message);
        }

        // The page may have switched to another device while the take was awaited; the result then
        // belongs to a device no longer shown, so it must not touch this page's state.
        if (!ReferenceEquals(adapter, DeviceAdapter))
        {
            return;
        }

        Ownership?.Refresh();

        // Read the verdict from the dashboard presenter's state.
        var presenter = FindDashboardPresenter();
        // Subscribing here as well covers a presenter that the take created afresh, which the page
        // would not otherwise be listening to.
        SubscribeToPresenterGiveUp(presenter);

        // A suppressed presenter counts as InUse even if the presenter itself looks initialized,
        // so this check comes before the presenter's own state.
        var reason = adapter.DashboardPresenterSuppressed
            ? DisplayUnavailableReason.InUse
            : presenter switch
            {
                { HasDisplayProcessGivenUp: true } => presenter.UnavailableReason,
                { IsDisplayInitialized: true } => DisplayUnavailableReason.None,
                null => DisplayUnavailableReason.HandlerFailure,
                _ => DisplayUnavailableReason.HandlerFailure,
            };

        _logger?.LogInformation("Taking the {0} screen finished with failure reason {1}", adapter.Id, reason);

        // The reason is set before the state so that when the state changes, the message already
        // has the reason to pick the failure text from.
        TakeoverFailureReason = reason;
        // Any reason other than None counts as a failure, including a presenter that was not found
        // or never finished initializing.
        TakeoverState = reason == DisplayUnavailableReason.None
            ? DisplayTakeoverState.Taken
            : DisplayTakeoverState.Failed;
    }

    /// <summary>
    /// Every property derived from ownership or takeover state is raised here, because most of them
    /// are computed getters with no notification of their own; a new derived property must be added
    /// to this list.
    /// </summary>
    private void NotifyScreenOwnershipChanged()
    {
        OnPropertyChanged(nameof(IsLedSourceSimHub));
        OnPropertyChanged(nameof(SimHubHasScreenMessage));
        OnPropertyChanged(nameof(DisplayGaveUpMessage));
        OnPropertyChanged(nameof(ShowTakeDisplayFromSimHubAction));
        OnPropertyChanged(nameof(TakeDisplayFromSimHubActionText));
        OnPropertyChanged(nameof(ShowSwitchLedSourceToSimOsAction));
        OnPropertyChanged(nameof(ShowSimHubHasScreenBar));
        OnPropertyChanged(nameof(ShowDisplayGaveUpBar));
        OnPropertyChanged(nameof(SimHubScreenActionText));
        OnPropertyChanged(nameof(SimHubScreenActionCommand));
        OnPropertyChanged(nameof(IsTakeoverStatusOpen));
        OnPropertyChanged(nameof(IsTakeoverStatusClosable));
        OnPropertyChanged(nameof(TakeoverStatusTitle));
        OnPropertyChanged(nameof(TakeoverStatusMessage));
        OnPropertyChanged(nameof(TakeoverStatusSeverity));
        OnPropertyChanged(nameof(TakeoverStatusActionText));
        // CanExecute reads the Show properties, so the commands must be told to re-query them
        // whenever ownership changes.
        TakeDisplayFromSimHubCommand.NotifyCanExecuteChanged();
        SwitchLedSourceToSimOsCommand.NotifyCanExecuteChanged();
        NotifyWheelPreviewAvailability();
    }

    /// <summary>True when the device dashboard screen is idle.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
    [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
    private bool _isPhysicalDisplayIdle;

    /// <summary>Available idle-screen choices.</summary>
    [ObservableProperty]
    private IReadOnlyList<IdleScreenOption> _idleScreenOptions = [];

    /// <summary>The selected idle-screen option — built-in, library or the "New screen" entry.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomIdleScreenSelected))]
    [NotifyPropertyChangedFor(nameof(PreviewCaption))]
    [NotifyCanExecuteChangedFor(nameof(EditIdleScreenCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartRenameIdleScreenCommand))]
    [NotifyCanExecuteChangedFor(nameof(DuplicateIdleScreenCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteIdleScreenCommand))]
    private IdleScreenOption? _selectedIdleScreen;

    /// <summary>True when the device shows a library screen (or the new-screen entry) rather than a built-in.</summary>
    public bool IsCustomIdleScreenSelected => SelectedIdleScreen?.Selection.Choice == IdleScreenChoice.Custom;

    /// <summary>True when the device has an idle-screen library and the editor backend wired up.</summary>
    public bool CanManageIdleScreens =>
        !IsPreviewOnly && _idleScreenLibrary != null && _idleScreenEditorLauncher != null;

    /// <summary>True while the selected idle-screen option's name is being edited inline.</summary>
    [ObservableProperty]
    private bool _isRenamingIdleScreen;

    /// <summary>The inline rename field's text — committing renames the selected library screen.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CommitRenameIdleScreenCommand))]
    private string _idleScreenRenameText = string.Empty;

    /// <summary>The selected idle-screen option's rendered preview.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewResolutionText))]
    private WriteableBitmap? _idleScreenPreview;

    /// <summary>True when the selected template is withheld — the device page shows the bar.</summary>
    public bool ShowWithheldDashboardBar =>
        SelectedWithheldDashboard() is not null;

    /// <summary>True when an Enable attempt just failed — the message says so.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WithheldDashboardMessage))]
    private bool _withheldDashboardEnableFailed;

    /// <summary>The withheld-template bar's message (or the failure message after a failed Enable).</summary>
    public string WithheldDashboardMessage =>
        WithheldDashboardEnableFailed
            ? SharingStrings.Dashboard_Withheld_EnableFailed
            : SharingStrings.Dashboard_Withheld_Message;

    /// <summary>
    /// True when dashboard render isolation is turned off in Settings — the
    /// withheld-template bar then points there.
    /// </summary>
    public bool ShowRenderIsolationSettingsLink
    {
        get
        {
            var core = ResolveApplicationCore();
            // A missing core or configuration gives false, so the settings link only shows when
            // isolation is explicitly turned off.
            return core != null && core.AppConfiguration?.IsolateDashboardRendering == false;
        }
    }

    /// <summary>Enables the withheld template (user approval) and re-renders the preview.</summary>
    [RelayCommand]
    private async Task ShowWithheldDashboardAnywayAsync()
    {
        if (_dashboardTrust is not { } trust
            || SelectedWithheldDashboard() is not { } layout)
        {
            return;
        }

        // A failed Enable leaves the template withheld and only changes the bar's message; the
        // preview is not rendered again.
        if (!await trust.EnableAsync(layout))
        {
            WithheldDashboardEnableFailed = true;
            return;
        }

        // The failure flag is cleared before the bar is re-evaluated, so a later withheld template
        // doesn't open with a stale failure message.
        WithheldDashboardEnableFailed = false;
        NotifyWithheldDashboardChanged();
        RenderPreview();
    }

    /// <summary>Opens Settings, where the render-isolation policy is set.</summary>
    [RelayCommand]
    private void OpenRenderIsolationSettings()
    {
        _navigationService?.Navigate(typeof(Views.Pages.SettingsPage));
    }

    private DashboardLayout SelectedWithheldDashboard()
    {
        // With no trust service, no selected id, or an id missing from AvailableLayouts, there is
        // nothing to withhold.
        if (_dashboardTrust is null
            || string.IsNullOrEmpty(SelectedLayoutId)
            || AvailableLayouts.FirstOrDefault(l => l.Id == SelectedLayoutId) is not { } layout)
        {
            return null;
        }

        // All three checks must hold: the template is imported, it may not render in the app, and
        // it is currently withheld. If any fails, no bar is shown.
        return _dashboardTrust.IsImported(layout)
            && !_dashboardTrust.MayRenderInApp(layout)
            && _dashboardTrust.IsWithheld(layout.Id)
                ? layout
                : null;
    }

    private void NotifyWithheldDashboardChanged()
    {
        OnPropertyChanged(nameof(ShowWithheldDashboardBar));
    }

    /// <summary>Info message displayed when preview is unavailable.</summary>
    public string PreviewStatusInfoBarMessage => GetPreviewStatusInfoBarMessage();

    /// <summary>True if preview status info bar should be shown.</summary>
    public bool ShowPreviewStatusInfoBar => !string.IsNullOrEmpty(PreviewStatusInfoBarMessage);

    public async Task InitializeAsync()
    {
        // Preview-only pages skip the LED display, idle screens and ownership, and only render the
        // dashboard preview.
        if (IsPreviewOnly)
        {
            InitializePreviewOnly();
            return;
        }

        // The ownership properties are raised before the async settings load, so the bindings
        // have values while that load runs.
        NotifyScreenOwnershipChanged();
        await InitializeDeviceDisplayAsync();
    }

    /// <summary>
    /// Loads the device's display settings, profile and idle screen and applies them to the display.
    /// </summary>
    private async Task InitializeDeviceDisplayAsync()
    {
        IsLivePreviewOn = false;
        // Stays true until the finally block, so property setters can tell a settings load apart
        // from a user edit, even when initialization returns early or throws.
        _isInitializing = true;
        SampleTelemetryGenerator.LoadAsync();
        EnsureAppConfigurationSubscription();
        EnsurePresentersSubscription();
        EnsureDashboardManagerSubscription();
        EnsureDashboardTrustSubscription();
        EnsureIdleScreenLibrarySubscription();

        try
        {
            if (DeviceViewModel is not null)
            {
                DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
                // Removing before adding keeps a single handler when initialization runs more than
                // once on this singleton.
                DeviceViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;
                var deviceManager = ResolveDeviceManagerService();
                DeviceAdapter = deviceManager?.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
            }

            // Without an adapter there is nothing to configure, so only the preview is set up and
            // the settings load is skipped.
            if (DeviceAdapter is null)
            {
                InitializePreviewOnly();
                return;
            }

            HasDisplay = DashboardDisplaySupport.HasDashboardDisplay(DeviceAdapter);

            // Load settings from database
            _deviceSettings = await _devicePersistence.LoadDeviceSettingsAsync(
                DeviceAdapter.Id);

            // If no settings exist, create defaults
            _deviceSettings ??= DeviceSettings.CreateDefault(DeviceAdapter.Id);

            // Runs after the defaults fallback so the device always has settings before the
            // profile is seeded.
            await SeedDefaultProfileAsync(DeviceAdapter.Id);

            var snapshot = DisplaySettingsSnapshot.FromSettings(_deviceSettings);
            IsDisplayEnabled = snapshot.DisplayEnabled;
            DisplayBrightness = snapshot.Brightness;
            DisplayTargetFps = snapshot.TargetFps;
            IsTouchEnabled = snapshot.TouchEnabled;
            // Layout and colour scheme are passed through the legacy migration together, and the
            // returned pair is applied to both selections.
            var (layoutId, colorwayId) = DashboardColorways.MigrateLegacySelection(snapshot.DashboardLayoutId, snapshot.DashboardColorwayId);
            SelectedLayoutId = layoutId;
            SelectedColorwayId = colorwayId;
            MjpegEnabled = snapshot.MjpegEnabled;
            PartialUpdatesEnabled = snapshot.PartialUpdatesEnabled;
            // Detach from the previous draft before replacing it, so the old draft cannot keep
            // raising changes into this view model.
            Draft.Changed -= OnDraftChanged;
            Draft = new DisplaySettingsDraft(snapshot);
            Draft.Changed += OnDraftChanged;
            // Raise once by hand so state derived from the draft matches the freshly loaded
            // snapshot.
            OnDraftChanged(Draft, EventArgs.Empty);
            _idleScreenSelection = snapshot.IdleSelection;
            RebuildIdleScreenOptions();

            var presenter = FindDashboardPresenter();

            if (presenter is not null)
            {
                DisplaySettingsUnavailable = false;
            }

            SubscribeToPresenterGiveUp(presenter);
            RefreshPhysicalDisplayState(presenter);

            IsMProScreen = DeviceAdapter?.DisplayBundle?.FrameProducer.IsMpro ?? false;
            ScreenFeatures = DeviceAdapter?.DisplayBundle?.FrameProducer.VoCoreFeatures;
            // An MPro screen is also treated as a VoCore screen, even when the presenter reports a
            // different display type.
            IsVoCoreScreen = presenter?.DetectedDisplayType == DisplayType.VoCore || IsMProScreen;
            IsUsbd480NxScreen = presenter?.DetectedDisplayType == DisplayType.Usbd480Nx;

            // Settings are sent to the hardware only when a dashboard presenter was found.
            if (presenter is not null && _deviceSettings != null)
            {
                await ApplyDisplaySettingsDeltaAsync(presenter);
            }

            if (_dashboardManager is not null)
            {
                RefreshAvailableLayouts();

                // Only when the saved settings name no layout does the manager's current layout
                // become the selection.
                if (string.IsNullOrEmpty(SelectedLayoutId) && AvailableLayouts.Count > 0)
                {
                    SelectedLayoutId = _dashboardManager.CurrentLayout.Id;
                }
            }

            // A presenter that is missing or has not detected touch counts as touch-capable; only
            // an explicit false disables it.
            var presenterHasDashboardTouch = presenter?.DetectedDisplayHasTouch != false;
            var dashboardHasNativeTouch = HasDisplay && DashboardDisplaySupport.OffersDashboardTouch(DeviceAdapter) && presenterHasDashboardTouch;
            SupportsTouchInput = dashboardHasNativeTouch;

            RenderPreview();
            SubscribeToActiveRenderService();
            ApplyIdleScreenToDisplay(); // after profile apply so the saved idle screen wins
            NotifyWheelPreviewAvailability();
        }
        finally
        {
            _isInitializing = false;
        }
    }

    private void InitializePreviewOnly()
    {
        if (_dashboardManager == null)
        {
            return;
        }

        RefreshAvailableLayouts();
        // The manager's current layout is used only when nothing is selected yet and there is at
        // least one layout to choose from.
        if (string.IsNullOrEmpty(SelectedLayoutId) && AvailableLayouts.Count > 0)
        {
            SelectedLayoutId = _dashboardManager.CurrentLayout.Id;
        }

        RenderPreview();
    }

    private void EnsureIdleScreenLibrarySubscription()
    {
        // The flag makes this idempotent, so repeated calls never attach the handler twice and the
        // library never raises Changed twice for one change.
        if (_idleScreenLibrary == null || _idleScreenLibrarySubscribed)
        {
            return;
        }

        _idleScreenLibrary.Changed += OnIdleScreenLibraryChanged;
        _idleScreenLibrarySubscribed = true;
    }

    private void UnsubscribeFromIdleScreenLibrary()
    {
        // Unsubscribing without a matching subscribe is a no-op, so calling this more than once is
        // harmless.
        if (_idleScreenLibrary == null || !_idleScreenLibrarySubscribed)
        {
            return;
        }

        _idleScreenLibrary.Changed -= OnIdleScreenLibraryChanged;
        _idleScreenLibrarySubscribed = false;
    }
}
