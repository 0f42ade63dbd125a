using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Services;
using Wpf.Ui.Abstractions.Controls;
using SimOs.ViewModels;

namespace SimOs.Views.Pages.Device;

[INotifyPropertyChanged]
[ServiceRegistration(
    Lifetime.Scoped
)]
public partial class DeviceDisplaySubPage : SimOs.Controls.SimOsPage, INavigableView<DeviceDisplaySubPageViewModel>, INavigationAware, INavigationParameterAware, IExitParticipant
{
    /// <summary>
    /// Width below which the display workspace collapses to a single column: the preview stacks on top
    /// of the settings.
    /// </summary>
    private const double StackedLayoutMaxWidth = 820;

    /// <summary>
    /// Width from which the layout takes its generous form: the preview keeps its position while the
    /// settings panel widens.
    /// </summary>
    private const double WideLayoutMinWidth = 1480;

    private const double SettingsColumnWidth = 376;
    private const double WideSettingsColumnWidth = 420;
    private const double ColumnGap = 26;
    private const double DividerWidth = 1;

    /// <summary>Keeps the bottom of the preview the same distance above the page's lower edge.</summary>
    private const double PreviewBottomGap = 16;

    /// <summary>Breathing room between the mockup frame's sides and its caption row.</summary>
    private const double PreviewCaptionInset = 10;

    /// <summary>Never shrink the screenshot preview below this height, even below the viewport.</summary>
    private const double MinimumPreviewFrameHeight = 160;

    /// <summary>Preview fallback aspect ratio for the no-previewable-screen empty state.</summary>
    private const double DefaultPreviewAspectRatio = 1.6666666666666667;

    /// <summary>Ignore layout churn smaller than this while fitting the preview.</summary>
    private const double PreviewFitTolerance = 0.5;

    private readonly ApplicationExitCoordinator? _exitCoordinator;

    // The device this page was last initialised for, so departing for another device's serial can
    // reset the per-device editing context before initialising it again.
    private string? _initializedDeviceId;
    private ScrollViewer? _hostScrollViewer;
    private DeviceDisplaySubPageViewModel? _fitViewModel;
    private bool _isRefitQueued;

    public DeviceDisplaySubPage(
        DeviceDisplaySubPageViewModel viewModel,
        ApplicationExitCoordinator? exitCoordinator = null)
    {
        ViewModel = viewModel;
        _exitCoordinator = exitCoordinator;
        DataContext = this;

        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnPageSizeChanged;
    }

    [ObservableProperty]
    public partial DeviceDisplaySubPageViewModel ViewModel { get; set; }

    bool IExitParticipant.HasUnsavedChanges => ViewModel.HasUnsavedChanges;

    async Task<bool> IExitParticipant.ConfirmExitAsync() => await ViewModel.ConfirmLeaveAsync();

    public async Task<bool> CanNavigateAwayAsync() => await ViewModel.ConfirmLeaveAsync();

    public Task OnNavigatedToAsync()
    {
        _exitCoordinator?.Register(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Navigation carries the target device as the parameter; initialising with it loads the persisted
    /// display configuration into the editing context and builds the previews.
    /// Serials diverging means the previous device's state must not carry onto this one, so the
    /// switcher case discards the previous device's single editing context before initialising for the
    /// new serial. Re-visiting the same serial keeps it, so an unsaved edit survives.
    /// </summary>
    public async Task OnNavigatedToAsync(object parameter)
    {
        _exitCoordinator?.Register(this);

        var incomingDeviceId = (parameter as DeviceViewModel)?.DeviceId;
        // Cleanup runs only once a device was initialised and the serial differs. A parameter of
        // any other type leaves the existing context alone.
        if ((parameter is DeviceViewModel || parameter is DisplayPreviewOnlyTarget) &&
            _initializedDeviceId is not null && _initializedDeviceId != incomingDeviceId)
        {
            ViewModel.Cleanup();
        }

        ViewModel.DeviceViewModel = parameter as DeviceViewModel;

        await ViewModel.InitializeAsync();
        // Recorded only after InitializeAsync completes, so a failed initialisation leaves the
        // previous serial in place for the next comparison.
        _initializedDeviceId = incomingDeviceId;
    }

    public Task OnNavigatedFromAsync()
    {
        _exitCoordinator?.Unregister(this);
        // Leaving the page discards the editing context. CanNavigateAwayAsync has already asked
        // the user to confirm any unsaved edits.
        ViewModel.Cleanup();
        return Task.CompletedTask;
    }

    // Walks outward for the page host's scroll viewer, captured on Loaded: fitting the preview
    // against the viewport's height needs the scroll offset and that viewport's extent, neither of
    // which the content can affect, so the walk cannot chase its own tail.
    private static ScrollViewer? FindHostScrollViewer(DependencyObject start)
    {
        for (DependencyObject? current = VisualTreeHelper.GetParent(start);
             current is not null;
             current = VisualTreeHelper.GetParent(current))
            if (current is ScrollViewer scrollViewer)
                return scrollViewer;
        return null;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, for example after the page is re-hosted, so old handlers
        // are dropped before new ones are attached. This avoids subscribing twice.
        DetachHostScrollViewer();
        _hostScrollViewer = FindHostScrollViewer(this);
        if (_hostScrollViewer is not null)
        {
            _hostScrollViewer.SizeChanged += OnHostScrollViewerSizeChanged;
            _hostScrollViewer.ScrollChanged += OnHostScrollViewerScrollChanged;
        }

        // The subscribed instance is kept separately so the unsubscribe targets that same object
        // even if ViewModel is replaced later.
        _fitViewModel = ViewModel;
        _fitViewModel.PropertyChanged += OnViewModelPropertyChangedForFit;

        FitPreviewToViewport();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => DetachHostScrollViewer();

    private void DetachHostScrollViewer()
    {
        if (_hostScrollViewer is not null)
        {
            _hostScrollViewer.SizeChanged -= OnHostScrollViewerSizeChanged;
            _hostScrollViewer.ScrollChanged -= OnHostScrollViewerScrollChanged;
            _hostScrollViewer = null;
        }

        if (_fitViewModel is not null)
        {
            _fitViewModel.PropertyChanged -= OnViewModelPropertyChangedForFit;
            _fitViewModel = null;
        }
    }

    // The preview frame's height depends on banners, saved/current button choices, and the active
    // preview's aspect ratio, which default and saved-preview-only presentations may change after
    // the host-size events have already fired.
    private void OnViewModelPropertyChangedForFit(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isRefitQueued || e.PropertyName is not (
                nameof(DeviceDisplaySubPageViewModel.ShowPreviewStatusInfoBar)
                or nameof(DeviceDisplaySubPageViewModel.PreviewView)
                or nameof(DeviceDisplaySubPageViewModel.DashboardPreview)
                or nameof(DeviceDisplaySubPageViewModel.IdleScreenPreview)
                or nameof(DeviceDisplaySubPageViewModel.IsLivePreviewOn)))
            return;

        // Many of these properties change together, so only one refit is queued. Loaded priority
        // runs it after the new bindings have been laid out, when the row heights are current.
        _isRefitQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _isRefitQueued = false;
            FitPreviewToViewport();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnHostScrollViewerSizeChanged(object sender, SizeChangedEventArgs e) => FitPreviewToViewport();

    private void OnHostScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Keyboard focus scrolling also changes offsets and extents, but not viewport height.
        if (e.ViewportHeightChange != 0)
            FitPreviewToViewport();
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e) => FitPreviewToViewport();
    private void OnPreviewPanelSizeChanged(object sender, SizeChangedEventArgs e) => FitPreviewToViewport();

    /// <summary>
    /// Sizes the preview frame so the whole preview fits in the visible height without scrolling.
    /// The aspect ratio then turns that height into a width, applied as MaxWidth rather than Height
    /// so the frame can still shrink with a narrower column.
    /// </summary>
    private void FitPreviewToViewport()
    {
        Visual visibleOwner = this;
        double visibleHeight = ActualHeight;

        // When hosted in a scroll viewer, the page's own ActualHeight is the full scrolled extent.
        // The viewport height is the height that is actually visible, and positions are measured
        // against the scrolled content.
        if (_hostScrollViewer?.Content is Visual hostContent)
        {
            visibleOwner = hostContent;
            visibleHeight = _hostScrollViewer.ViewportHeight;
        }

        // Before the first layout, while hidden, or while the preview is detached from the
        // measured owner, any position would be meaningless, so no fit is attempted.
        if (visibleHeight <= 0 || !PreviewPanel.IsVisible || !visibleOwner.IsAncestorOf(PreviewPanel))
            return;

        var topLeft = PreviewPanel.TransformToAncestor(visibleOwner).Transform(new Point(0, 0));
        var panelTop = topLeft.Y;
        var frameRow = Grid.GetRow(PreviewFrame);
        // Every row of PreviewPanel except the frame's own row is fixed chrome around the frame,
        // plus the frame's vertical margin (12 + 8). Whatever is left of the viewport below the
        // panel's top goes to the frame.
        var framePanelHeight = PreviewPanel.RowDefinitions
                                   .Where((_, index) => index != frameRow)
                                   .Sum(row => row.ActualHeight)
                               + PreviewFrame.Margin.Top
                               + PreviewFrame.Margin.Bottom;
        // The floor wins over the viewport. On a very short window the frame stays 160 tall and
        // the page scrolls instead of squeezing the preview away.
        var availableFrameHeight = Math.Max(
            MinimumPreviewFrameHeight,
            visibleHeight - panelTop - framePanelHeight - PreviewBottomGap);

        // Convert the frame's full height budget into the width that gives its screenshot container
        // exactly that height, accounting for the frame's border and padding.
        var padding = PreviewFrame.Padding;
        var border = PreviewFrame.BorderThickness;
        var verticalChrome = padding.Top + padding.Bottom + border.Top + border.Bottom;
        var horizontalChrome = padding.Left + padding.Right + border.Left + border.Right;
        // Worked example: a 500 budget minus 26 of chrome (12+12 padding, 1+1 border) leaves 474.
        // 474 × 1.6667 is about 790, and adding 26 of horizontal chrome gives a MaxWidth of about
        // 816.
        var fittedWidth = (availableFrameHeight - verticalChrome) * GetPreviewAspectRatio()
                          + horizontalChrome;

        // Skipping changes within half a pixel stops a layout pass from setting MaxWidth again.
        // That would raise another size change and could loop over rounding noise.
        if (Math.Abs(PreviewFrame.MaxWidth - fittedWidth) > PreviewFitTolerance)
        {
            // SetCurrentValue keeps any XAML binding or style on MaxWidth intact, where a plain
            // assignment would replace it.
            PreviewFrame.SetCurrentValue(FrameworkElement.MaxWidthProperty, fittedWidth);
            PreviewCaptionRow.SetCurrentValue(
                FrameworkElement.MaxWidthProperty,
                Math.Max(0, fittedWidth - PreviewCaptionInset));
        }
    }

    // The active preview may be the dashboard or the idle screen, so the frame must fit whichever
    // image is actually showing.
    private double GetPreviewAspectRatio()
    {
        var preview = ViewModel.PreviewView == DisplayPreviewView.IdleScreen
            ? ViewModel.IdleScreenPreview
            : ViewModel.DashboardPreview;
        // An image missing, or with a zero dimension, falls back to the default ratio. That avoids
        // dividing by zero and keeps the empty state a stable size.
        return preview is { PixelWidth: > 0, PixelHeight: > 0 }
            ? (double)preview.PixelWidth / preview.PixelHeight
            : DefaultPreviewAspectRatio;
    }

    /// <summary>
    /// Bound to key-up, mouse-up and thumb drag completion so the drag ends however the slider was
    /// changed. EndBrightnessDrag may therefore be called more than once per gesture.
    /// </summary>
    private void OnBrightnessChangeCompleted(object sender, RoutedEventArgs e)
    {
        ViewModel.EndBrightnessDrag();
    }

    /// <summary>
    /// The three-band layout's width breakpoints, driven from the body's actual
    /// width rather than from XAML triggers: the standard band keeps the settings column at its base
    /// width, wide keeps the preview's width while the column grows. Below the stacking threshold the
    /// columns collapse and the settings panel moves under the preview.
    /// </summary>
    private void OnDisplayBodySizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The 820 boundary is exclusive and 1480 is inclusive, so a width of exactly 820 already
        // uses the side-by-side layout.
        var stacked = e.NewSize.Width < StackedLayoutMaxWidth;
        var wide = e.NewSize.Width >= WideLayoutMinWidth;
        var settingsWidth = wide ? WideSettingsColumnWidth : SettingsColumnWidth;

        PreviewGapColumn.Width = new GridLength(stacked ? 0 : ColumnGap);
        DividerColumn.Width = new GridLength(stacked ? 0 : DividerWidth);
        SettingsGapColumn.Width = new GridLength(stacked ? 0 : ColumnGap);
        SettingsColumn.Width = new GridLength(stacked ? 0 : settingsWidth);
        StackedGapRow.Height = new GridLength(stacked ? ColumnGap : 0);

        // When stacked, the settings move to row 2 below the gap row and span all five columns.
        // Otherwise they sit in column 4 beside the preview.
        Grid.SetRow(SettingsPanel, stacked ? 2 : 0);
        Grid.SetColumn(SettingsPanel, stacked ? 0 : 4);
        Grid.SetColumnSpan(SettingsPanel, stacked ? 5 : 1);
    }
}
