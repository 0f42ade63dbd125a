using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.Input;

using Microsoft.Win32;

using SimOs.Core.Expo;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.ViewModels;

using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

/// <summary>
/// The expo control window (expo-build only), a dashboard over the running IXTADORSim.
/// </summary>
public partial class ExpoControlWindow : FluentWindow
{
    /// <summary>
    /// Four seconds is how long the "saved" toast stays up before it dismisses itself.
    /// </summary>
    private static readonly TimeSpan SavedToastTimeout = TimeSpan.FromSeconds(4);

    #region Singleton

    private static ExpoControlWindow? _instance;
    private DispatcherTimer? _firmwareProbe;

    private static readonly Lock Sync = new();

    // The probe runs entirely inside the control window. It stops once the firmware window opens
    // or after `FirmwareProbePeriod * FirmwareProbesLeft`.
    private static readonly TimeSpan FirmwareProbePeriod = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Fifteen probes at two seconds each give the probe a thirty-second lifetime unless a firmware
    /// window opens sooner. Each tick decrements this, and the count is never reset.
    /// </summary>
    private int _firmwareProbesLeft = 15;
    #endregion

    #region Constructor

    /// <summary>Singleton constructor.</summary>
    /// <param name="viewModel">The view-model.</param>
    public ExpoControlWindow(ExpoControlViewModel viewModel) : this(
        viewModel,
        ExpoBuild.ControlWindowFillsTheScreen(ExpoBuild.IsExpoBuild))
    {
    }

    /// <summary>Fits the window to the current desktop work area.</summary>
    internal ExpoControlWindow(ExpoControlViewModel viewModel, bool fillsTheScreen)
        : this(viewModel, fillsTheScreen, SystemParameters.WorkArea.Size)
    {
    }

    /// <summary>Builds the window, caps it to <paramref name="workArea"/> and wires the view-model's callbacks.</summary>
    internal ExpoControlWindow(
        ExpoControlViewModel viewModel,
        bool fillsTheScreen,
        Size workArea)
    {
        // DataContext is the window itself, so the XAML bindings go through ViewModel.
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = this;

        InitializeComponent();

        // FitToDesktop has to run after InitializeComponent, because it reads the Width, MinWidth
        // and similar values that the XAML sets.
        FitToDesktop(workArea);

        // These callbacks must be in place before Start, so that the view-model can ask for exit
        // confirmation or configuration at any point after it starts.
        ViewModel.ConfirmExit = ShowExitConfirmationAsync;
        ViewModel.ConfigureExpo = ShowConfigurationAsync;
        ViewModel.Start();

        InputBindings.Add(new KeyBinding(new RelayCommand(ShowFirmwareWindow), new KeyGesture(FirmwareWindowKey)));

        if (fillsTheScreen)
        {
            // SetCurrentValue leaves any binding or style on WindowState in place. A plain
            // assignment would replace it with a local value.
            this.SetCurrentValue(WindowStateProperty, WindowState.Maximized);
        }
    }

    #endregion

    #region Properties

    /// <summary>Gets the view-model.</summary>
    public ExpoControlViewModel ViewModel { get; }

    /// <summary>Gets a value indicating whether this window is currently open.</summary>
    public static bool HasInstance
    {
        get
        {
            using Lock.Scope _ = Sync.EnterScope();
            // IsLoaded being false means the window was created but is not yet loaded, or has
            // already closed. In both cases the window counts as not open.
            return _instance?.IsLoaded == true;
        }
    }
    #endregion

    #region Methods

    /// <summary>Shows the persistent instance, creating it if necessary.</summary>
    /// <param name="viewModelFactory">Creates the view-model when a new window is needed.</param>
    public static ExpoControlWindow ShowInstance(Func<ExpoControlViewModel> viewModelFactory)
    {
        ArgumentNullException.ThrowIfNull(viewModelFactory);

        ExpoControlWindow instance;
        using (Sync.EnterScope())
        {
            // A second request reuses the loaded window and returns it to Normal. It never builds
            // a second dashboard.
            if (_instance?.IsLoaded == true)
            {
                _instance.Activate();
                _instance.SetCurrentValue(WindowStateProperty, WindowState.Normal);
                return _instance;
            }

            // Show runs outside the lock, so Loaded and any re-entrant handlers never run while
            // Sync is held. The factory is only called when a new window is actually needed.
            _instance = new(viewModelFactory());
            instance = _instance;
        }

        instance.Show();
        return instance;
    }

    /// <summary>
    /// Caps the window to the desktop. SystemParameters.WorkArea is device-independent DIP, the same unit as
    /// the window sizes.
    /// </summary>
    private void FitToDesktop(Size workArea)
    {
        // A zero or negative work area, for example when no desktop has been measured, leaves the
        // XAML sizes as they are.
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }

        // The minimums are lowered first so the clamps below can respect them. For example, with
        // MinWidth 800 and Width 1280 on a 1024-wide work area, MinWidth stays 800 and Width
        // becomes 1024. On a 700-wide work area, both become 700.
        this.SetCurrentValue(MinWidthProperty, Math.Min(MinWidth, workArea.Width));
        this.SetCurrentValue(MinHeightProperty, Math.Min(MinHeight, workArea.Height));
        this.SetCurrentValue(WidthProperty, Math.Max(MinWidth, Math.Min(Width, workArea.Width)));
        this.SetCurrentValue(HeightProperty, Math.Max(MinHeight, Math.Min(Height, workArea.Height)));
    }

    /// <summary>A scrub began: tell the wheel.</summary>
    private void OnScrubStarted(object sender, DragStartedEventArgs e)
    {
        // The sender is the Slider. Its DataContext is the row's wheel from the ItemTemplate. Any
        // other sender is ignored.
        if (sender is FrameworkElement { DataContext: ExpoWheelViewModel wheel })
        {
            wheel.BeginScrub();
        }
    }

    /// <summary>The drag ended: end the wheel's scrub.</summary>
    private void OnScrubCompleted(object sender, DragCompletedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ExpoWheelViewModel wheel })
        {
            wheel.EndScrub();
        }
    }

    /// <summary>
    /// Opens the booth configuration dialog (Apply saves immediately) and confirms a save with a toast.
    /// Unsaved edits vanish when the dialog closes, so there is no drop confirmation.
    /// </summary>
    private async Task ShowConfigurationAsync()
    {
        var editor = ViewModel.CreateConfigurationEditor(BrowseForRecordingsFolder);
        // Only Primary counts as a save. Any other result shows no toast.
        if (await new ExpoConfigDialog(RootContentDialogHost, editor).ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The snackbar presenter sits after the dialog host, so the toast stacks over the dialog.
        new Snackbar(ConfigureSnackbarPresenter)
        {
            Title = DevToolsStrings.ExpoConfigure_Saved,
            Appearance = ControlAppearance.Secondary,
            // The explicit success severity icon.
            Icon = ThreadContextAwareSnackbarService.CreateSeverityIcon(ControlAppearance.Success),
            Timeout = SavedToastTimeout
        }.Show();
    }

    /// <summary>Browses for the recordings folder, best under the booth folder (returned as relative).</summary>
    /// <param name="boothFolder">The booth folder, the dialog's initial directory.</param>
    /// <returns>The picked folder expressed relative to the booth folder, or <see langword="null"/> when the pick fell outside it.</returns>
    private string? BrowseForRecordingsFolder(string boothFolder)
    {
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = boothFolder,
            Multiselect = false
        };
        // A cancelled dialog, or a null result, gives null, which means no change.
        if (dialog.ShowDialog(this) != true)
        {
            return null;
        }

        // Best under the booth folder, which is what makes drive moves survive: anything outside it is refused.
        var relative = Path.GetRelativePath(boothFolder, dialog.FolderName);
        // A result starting with ".." lies above the booth folder. A rooted result is on another
        // drive, because GetRelativePath returns an absolute path when there is no common root.
        // Both cases are refused. Note that a folder whose name itself begins with ".." is refused
        // too.
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? null
            : relative;
    }

    /// <summary>Confirms before the button stops IXTADORSim — it must stay up while the expo runs.</summary>
    private async Task<bool> ShowExitConfirmationAsync()
    {
        // Only the Primary button confirms. Cancel and dismissal both count as false.
        return await new ContentDialog(RootContentDialogHost)
        {
            Title = DevToolsStrings.ExpoControl_Exit_Confirm_Title,
            Content = new System.Windows.Controls.TextBlock { Text = ViewModel.ExitConfirmationBody, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = DevToolsStrings.ExpoControl_Exit_Confirm_Accept,
            CloseButtonText = CommonStrings.Cancel,
        }.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>The shortcut that opens the firmware window over this one.</summary>
    public const Key FirmwareWindowKey = Key.F9;

    /// <summary>Opens the firmware window over this one.</summary>
    private void ShowFirmwareWindow()
    {
        // When no firmware view-model is registered, the shortcut does nothing.
        if (App.GetService<ExpoFirmwareViewModel>() is not { } viewModel)
        {
            return;
        }

        ExpoFirmwareWindow.ShowInstance(() => viewModel, owner: this);
    }

    /// <summary>Once the content is rendered, starts probing whether any wheel needs a firmware update.</summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // The probe uses Background priority, so its ticks yield to input and rendering on the UI
        // thread.
        _firmwareProbe = new(DispatcherPriority.Background, Dispatcher)
        {
            Interval = FirmwareProbePeriod
        };
        _firmwareProbe.Tick += OnFirmwareProbeTick;
        _firmwareProbe.Start();
    }

    /// <summary>Any wheel needing an update pops the firmware window once, and the probe stops.</summary>
    private void OnFirmwareProbeTick(object? sender, EventArgs e)
    {
        // When the firmware window is already open, by shortcut or by an earlier probe, probing
        // stops without using up a count.
        if (ExpoFirmwareWindow.HasInstance)
        {
            StopFirmwareProbe();
            return;
        }

        // The count is taken before the check, so a tick without a view-model still uses up one
        // probe.
        _firmwareProbesLeft--;

        if (App.GetService<ExpoFirmwareViewModel>() is { } viewModel)
        {
            // Refresh first, so the check below reads the latest results.
            if (viewModel.RefreshCommand.CanExecute(null))
            {
                // The refresh runs first so that the NeedsUpdate check below reads the latest
                // results. If the command finishes asynchronously, this tick may still see the
                // previous results.
                viewModel.RefreshCommand.Execute(null);
            }

            foreach (var wheel in viewModel.Wheels)
            {
                if (!wheel.NeedsUpdate)
                {
                    continue;
                }

                // The probe stops before the window opens, so the window pops at most once per
                // dashboard.
                StopFirmwareProbe();
                ExpoFirmwareWindow.ShowInstance(() => viewModel, owner: this);
                return;
            }
        }

        if (_firmwareProbesLeft <= 0)
        {
            StopFirmwareProbe();
        }
    }

    /// <summary>Stops the firmware-needed probe; idempotent.</summary>
    private void StopFirmwareProbe()
    {
        if (_firmwareProbe is null)
        {
            return;
        }

        _firmwareProbe.Stop();
        // The handler is detached and the field cleared, so a repeat call, for example from
        // OnClosed, returns early.
        _firmwareProbe.Tick -= OnFirmwareProbeTick;
        _firmwareProbe = null;
    }
    /// <inheritdoc />
    protected override void OnClosed(EventArgs e)
    {
        using (Sync.EnterScope())
        {
            // The field is cleared only if it still points at this window, so a closing stale
            // window never drops a newer instance.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        StopFirmwareProbe();
        // The probe stops before the view-model is disposed, so no tick can run against a disposed
        // dashboard.
        ViewModel.Dispose();
        base.OnClosed(e);
    }

    #endregion
}
