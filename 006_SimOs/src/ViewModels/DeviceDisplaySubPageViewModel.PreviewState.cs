/*
 * Holds the preview and display-output state for the device display sub-page: observable fields
 * whose change notifications cascade into derived text and visibility properties, plus paired
 * subscribe and unsubscribe methods for dashboard-trust, layout, import and telemetry-presenter
 * events. Each pair is guarded by a boolean flag, so repeated calls never attach a handler twice
 * or detach one that was never attached. Event handlers move onto the UI dispatcher before
 * touching bound state. When presenters change, wheel-preview availability is recomputed, and a
 * running wheel preview is switched off once its conditions no longer hold.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Resources.Strings;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Devices.Core;
using SimOs.Core.Display;
using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Services.Sharing;

namespace SimOs.ViewModels
{
    public partial class DeviceDisplaySubPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Any new computed property that reads HasDisplay needs its own NotifyPropertyChangedFor
        /// attribute here, or its bindings will not refresh when this field changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNoDisplay))]
        [NotifyPropertyChangedFor(nameof(ShowProfileBar))]
        [NotifyPropertyChangedFor(nameof(ShowDeviceSettings))]
        [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
        [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
        private bool hasDisplay;

        public bool HasNoDisplay => !HasDisplay;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
        [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
        [NotifyPropertyChangedFor(nameof(CanUseLivePreview))]
        [NotifyPropertyChangedFor(nameof(LivePreviewHelpText))]
        private bool isDisplayEnabled;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PreviewStatusText))]
        [NotifyPropertyChangedFor(nameof(PreviewCaption))]
        [NotifyPropertyChangedFor(nameof(PreviewResolutionText))]
        private DisplayPreviewView previewView;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PreviewStatusText))]
        [NotifyPropertyChangedFor(nameof(LivePreviewHelpText))]
        private bool isLivePreviewOn;

        public bool CanUseLivePreview => IsDisplayEnabled;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WheelPreviewActionText))]
        [NotifyPropertyChangedFor(nameof(ShowWheelPreviewAction))]
        private bool isPreviewOnWheel;

        /// <summary>
        /// The conditions short-circuit left to right, so the presenter search in FindScreenPreview
        /// runs only after the cheaper checks pass. No attribute raises notifications for this
        /// property; they are raised in NotifyWheelPreviewAvailability.
        /// </summary>
        public bool CanShowPreviewOnWheel =>
            !IsPreviewOnly &&
            HasDisplay &&
            IsDisplayEnabled &&
            PreviewView == DisplayPreviewView.DashboardPreview &&
            Ownership?.Screen == ScreenOwner.SimOs &&
            FindScreenPreview() is { CanShowPreview: true };

        /// <summary>
        /// This stays true while a wheel preview is running even after it can no longer start, so
        /// the user can still stop it.
        /// </summary>
        public bool ShowWheelPreviewAction => CanShowPreviewOnWheel || IsPreviewOnWheel;

        public string WheelPreviewActionText =>
            IsPreviewOnWheel
                ? DeviceDisplayStrings.WheelPreview_Stop
                : DeviceDisplayStrings.WheelPreview_Show;

        /// <summary>
        /// Because CanExecute reads a computed property, the command's enabled state updates only
        /// when NotifyCanExecuteChanged is called.
        /// </summary>
        [RelayCommand(CanExecute = nameof(ShowWheelPreviewAction))]
        private void ToggleWheelPreview() => IsPreviewOnWheel = !IsPreviewOnWheel;

        private void NotifyWheelPreviewAvailability()
        {
            // The running preview is turned off before the notifications below, so bindings and
            // the command see the new state.
            if (IsPreviewOnWheel && !CanShowPreviewOnWheel)
            {
                IsPreviewOnWheel = false;
            }

            OnPropertyChanged(nameof(CanShowPreviewOnWheel));
            OnPropertyChanged(nameof(ShowWheelPreviewAction));
            ToggleWheelPreviewCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The withheld state is refreshed right after attaching, so the view does not wait for the
        /// next Withheld event to show the current state.
        /// </summary>
        private void EnsureDashboardTrustSubscription()
        {
            if (_dashboardTrust is null || _dashboardTrustSubscribed) return;
            _dashboardTrust.Withheld += OnDashboardWithheld;
            _dashboardTrustSubscribed = true;
            NotifyWithheldDashboardChanged();
        }

        private void UnsubscribeFromDashboardTrust()
        {
            if (_dashboardTrust is null || !_dashboardTrustSubscribed) return;
            _dashboardTrust.Withheld -= OnDashboardWithheld;
            _dashboardTrustSubscribed = false;
        }

        /// <summary>
        /// The layout id is not used; every event just refreshes the withheld state. On the UI
        /// thread this runs synchronously; otherwise it is queued without blocking the thread that
        /// raised the event.
        /// </summary>
        private void OnDashboardWithheld(string layoutId)
        {
            if (_uiDispatcher.CheckAccess())
            {
                NotifyWithheldDashboardChanged();
                return;
            }
            _uiDispatcher.InvokeAsync(NotifyWithheldDashboardChanged);
        }

        /// <summary>
        /// The import handler is attached only when the import service exists, and both
        /// subscriptions share one flag, so the unsubscribe method repeats the same null check.
        /// </summary>
        private void EnsureDashboardManagerSubscription()
        {
            if (_dashboardManager is null || _dashboardManagerSubscribed) return;
            _dashboardManager.LayoutChanged += OnDashboardLayoutChanged;
            if (_dashboardImport is not null)
            {
                _dashboardImport.DashboardImported += OnDashboardImported;
            }
            _dashboardManagerSubscribed = true;
        }

        private void UnsubscribeFromDashboardManager()
        {
            if (_dashboardManager is null || !_dashboardManagerSubscribed) return;
            _dashboardManager.LayoutChanged -= OnDashboardLayoutChanged;
            if (_dashboardImport is not null)
            {
                _dashboardImport.DashboardImported -= OnDashboardImported;
            }
            _dashboardManagerSubscribed = false;
        }

        private void OnDashboardLayoutChanged(DashboardLayout layout)
        {
            // Invoke is synchronous, so the thread that raised LayoutChanged waits until the
            // preview is re-rendered and the status notifications are raised.
            _uiDispatcher.Invoke(() =>
            {
                RenderPreview();
                NotifyPreviewStatusChanged();
            });
        }

        private void EnsurePresentersSubscription()
        {
            if (_presentersSubscribed) return;
            _telemetryDispatcher.PresentersChanged += OnPresentersChanged;
            _presentersSubscribed = true;
        }

        private void UnsubscribeFromPresenters()
        {
            if (!_presentersSubscribed) return;
            _telemetryDispatcher.PresentersChanged -= OnPresentersChanged;
            _presentersSubscribed = false;
        }

        /// <summary>
        /// A change in presenters can add or remove the screen preview for this adapter, so
        /// availability is recomputed on the UI thread.
        /// </summary>
        private void OnPresentersChanged() =>
            _uiDispatcher.Invoke(NotifyWheelPreviewAvailability);

        /// <summary>
        /// Presenters are matched to the adapter by reference identity, and the first match wins.
        /// Without an adapter the result is null, which makes CanShowPreviewOnWheel false.
        /// </summary>
        private IDashboardScreenPreview? FindScreenPreview()
        {
            if (DeviceAdapter is null) return null;
            var adapter = DeviceAdapter;
            return _telemetryDispatcher.GetPresenters()
                .OfType<IDashboardScreenPreview>()
                .FirstOrDefault(p => ReferenceEquals(p.Adapter, adapter));
        }

        /// <summary>
        /// Nothing happens when no wheel preview target is set.
        /// </summary>
        private void ShowOnWheel(SimOs.Models.TelemetryData telemetry) =>
            _wheelPreviewTarget?.ShowPreviewFrame(SelectedLayoutKey, telemetry);

        /// <summary>
        /// The idle view takes precedence over the live state. For example, with the dashboard
        /// view, live preview on and _isLiveFromGame false, this returns Preview_StatusLive.
        /// _isLiveFromGame is a plain field, so changing it raises no notification for this text.
        /// </summary>
        public string PreviewStatusText =>
            PreviewView == DisplayPreviewView.IdleScreen
                ? DeviceDisplayStrings.Preview_StatusIdleView
                : IsLivePreviewOn
                    ? _isLiveFromGame
                        ? DeviceDisplayStrings.Preview_StatusLiveGame
                        : DeviceDisplayStrings.Preview_StatusLive
                    : DeviceDisplayStrings.Preview_StatusStatic;

        /// <summary>
        /// The output-off text wins even when IsLivePreviewOn is true.
        /// </summary>
        public string LivePreviewHelpText =>
            !IsDisplayEnabled
                ? DeviceDisplayStrings.LivePreview_HelpOutputOff
                : IsLivePreviewOn
                    ? DeviceDisplayStrings.LivePreview_HelpOn
                    : DeviceDisplayStrings.LivePreview_HelpOff;

        public string PreviewCaption
        {
            get
            {
                if (PreviewView == DisplayPreviewView.IdleScreen)
                    return SelectedIdleScreen?.DisplayName ?? string.Empty;

                // If the selected id is not in AvailableLayouts, the caption is empty.
                var layoutName = AvailableLayouts.FirstOrDefault(layout => layout.Id == SelectedLayoutId)?.Name;
                return layoutName is null
                    ? string.Empty
                    : string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        DeviceDisplayStrings.Preview_CaptionDashboardFormat,
                        layoutName);
            }
        }

        public string PreviewResolutionText
        {
            get
            {
                // The bitmap for the active view is used, and the text stays empty until that
                // bitmap exists.
                var bitmap = PreviewView == DisplayPreviewView.IdleScreen ? IdleScreenPreview : DashboardPreview;
                if (bitmap is null) return string.Empty;
                return string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    DeviceDisplayStrings.Preview_ResolutionFormat,
                    bitmap.PixelWidth,
                    bitmap.PixelHeight);
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
        [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
        private bool displaySettingsUnavailable;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayBrightnessPercent))]
        private int displayBrightness;

        /// <summary>
        /// Maps the 0–255 device brightness to a percentage. For example, 128 gives 128 * 100.0 /
        /// 255 = 50.196, which rounds to 50, and 255 gives 100.
        /// </summary>
        public int DisplayBrightnessPercent => (int)Math.Round(DisplayBrightness * 100.0 / 255);

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EffectiveDisplayTargetFps))]
        [NotifyPropertyChangedFor(nameof(SelectedFrameRate))]
        [NotifyPropertyChangedFor(nameof(IsPerformanceHintWarning))]
        [NotifyPropertyChangedFor(nameof(PerformanceHintText))]
        private int displayTargetFps;

        /// <summary>
        /// The getter clamps the target to MaxFps. For example, a target of 144 with MaxFps 60
        /// reads as 60. The setter compares against the clamped value, so writing back the
        /// displayed 60 leaves the stored 144 untouched. Any other value is stored unclamped, and
        /// the notifications come from DisplayTargetFps's attributes.
        /// </summary>
        public int EffectiveDisplayTargetFps
        {
            get => Math.Min(DisplayTargetFps, MaxFps);
            set
            {
                var effective = Math.Min(DisplayTargetFps, MaxFps);
                if (value == effective) return;
                DisplayTargetFps = value;
            }
        }

        [ObservableProperty]
        private bool isTouchEnabled;

        [ObservableProperty]
        private bool supportsTouchInput;
    }
}
