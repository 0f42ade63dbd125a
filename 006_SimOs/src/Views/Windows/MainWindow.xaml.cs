using Microsoft.Extensions.Logging;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.DevTools;
using SimOs.Core.Devices.State;
using SimOs.Core.Diagnostics;
using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Core.Native;
using SimOs.Core.TaskDialog;
using SimOs.Helpers;
using SimOs.Models;
using SimOs.Models.Interfaces;
using SimOs.Services;
using SimOs.Services.Library;
using SimOs.Views.Controls.Library;
using SimOs.Views.Pages;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;
using MenuItem = System.Windows.Controls.MenuItem;
using Size = System.Windows.Size;
using Grid = System.Windows.Controls.Grid;
using Page = Wpf.Ui.Controls.Page;
using ProgressBar = System.Windows.Controls.ProgressBar;
using SimOs.ViewModels;
using SimOs.Controls;

namespace SimOs.Views.Windows
{
    public partial class MainWindow : FluentWindow, INavigationWindow
    {
        private readonly IAppDialogService _appDialogService;
        private readonly ILoggerAdapter<BrowserHelper> _browserHelperLogger;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly ApplicationExitCoordinator _exitCoordinator;
        private readonly ExitReasonRecorder _exitReasons;

        private readonly ILoggerAdapter<MainWindow> _logger;

        private readonly SessionEndCoordinator _sessionEndCoordinator;

        private readonly IThreadContextAwareSnackbarService _snackbarService;

        /// <summary>The library import seam; resolved from DI, absent when the
        /// optional file acquisition feature didn't register on this host.</summary>
        private readonly ILibraryImportHost? _libraryImportHost;

        /// <summary>What safe mode means for a drop — null when the feature is
        /// absent.</summary>
        private readonly SafeModeImportNotice? _safeModeNotice;

        /// <summary>The device entries currently in the navigation menu.</summary>
        private readonly List<INavigationViewItem> _deviceMenuItems = [];

        private bool _shutdownInitiated;
        private bool _exitCompleted;
        private TaskbarCreatedListener? _taskbarCreatedListener;

        public MainWindow(
            MainWindowViewModel viewModel,
            INavigationViewPageProvider pageService,
            INavigationService navigationService,
            IDeviceManagerService deviceManagerService,
            IThreadContextAwareSnackbarService snackbarService,
            IContentDialogService contentDialogService,
            SessionEndCoordinator sessionEndCoordinator,
            ApplicationExitCoordinator exitCoordinator,
            ExitReasonRecorder exitReasons,
            ILoggerAdapter<BrowserHelper> browserHelperLogger,
            ILoggerAdapter<MainWindow> logger,
            ILibraryImportHost? libraryImportHost = null,
            SafeModeImportNotice? safeModeNotice = null)
        {
            _libraryImportHost = libraryImportHost;
            _safeModeNotice = safeModeNotice;
            _exitReasons = exitReasons;
            _deviceManagerService = deviceManagerService;
            _snackbarService = snackbarService;
            _sessionEndCoordinator = sessionEndCoordinator;
            _exitCoordinator = exitCoordinator;
            _logger = logger;
            // The snackbar service is initialized before the presenter is set below. The order
            // follows the service's own setup.
            _snackbarService.Initialize();
            DataContext = this;

            ViewModel = viewModel;

            _appDialogService = new AppDialogService(this);

            // Named controls such as RootNavigation and SnackbarPresenter are null until
            // InitializeComponent runs. Everything below depends on this call.
            InitializeComponent();

            // This reads the PreReleaseStripe and PreReleaseBadge named elements, so it must come
            // after InitializeComponent.
            ShowPreReleaseStripe();
            SetPageService(pageService);
            snackbarService.SetSnackbarPresenter(SnackbarPresenter);
            navigationService.SetNavigationControl(RootNavigation);
            contentDialogService.SetDialogHost(RootContentDialogHost);

            // The guard is not kept in a field. It stays alive only through what it attaches to
            // RootNavigation. The flag is read through a lambda, so it always sees the current
            // shutdown state.
            _ = new DeviceNavigationGuard(
                RootNavigation,
                () => _shutdownInitiated,
                ex => _logger.LogWarning("Could not complete device navigation: {Message}", ex.Message));

            RootNavigation.Navigated += OnRootNavigationNavigated;

            // The device entries lead the menu, ahead of the items the markup holds, and follow
            // the view model's list as devices come and go.
            ShowDeviceNavigationItems();
            ViewModel.DeviceNavigationViewItems.CollectionChanged += (_, _) => ShowDeviceNavigationItems();

            // Lifecycle callbacks of any page in any provider are isolated and
            // surfaced here, rather than aborting navigation mid-walk.
            navigationService.NavigationLifecycleFailed += OnNavigationLifecycleFailed;

            AddHandler(CommandManager.PreviewExecutedEvent,
                new ExecutedRoutedEventHandler(OnPreviewBrowseBackCommand));

            _deviceManagerService.WheelDetectedPostDfu += DeviceManagerServiceOnWheelDetectedPostDfu;

            _browserHelperLogger = browserHelperLogger;

            ViewModel.UpdateCheckService.PropertyChanged += OnUpdateCheckServicePropertyChanged;

            // CatalogNavigation may be null, in which case its features are never started.
            ViewModel.CatalogNavigation?.Features.Start();

#if DEBUG || DEVTOOLS
            // Builds with the dev tools compiled in get their Ctrl+Shift shortcuts on this window.
            if (App.GetService<IDevToolLauncher>() is { } devToolLauncher)
            {
                (DevToolsShortcuts = new DevToolsShortcutRegistrar(this)).RegisterAll(DevToolCatalog.ForScope(DevToolCatalog.CurrentScope), devToolLauncher);
            }
#endif
        }

        public MainWindowViewModel ViewModel { get; }

        /// <summary>The dev-tool shortcuts registered on this window; null in builds without the dev tools.</summary>
        internal DevToolsShortcutRegistrar? DevToolsShortcuts { get; private set; }

        public bool Navigate(Type pageType)
        {
            return RootNavigation.Navigate(pageType, null);
        }

        /// <summary>
        /// Accepts a dragged share for import, unless safe mode refuses it.
        /// Without the import feature the drop is left alone.
        /// </summary>
        private void OnFilesDragOver(object sender, DragEventArgs e)
        {
            // With no import host, or a drag that carries no files, the event is left unhandled,
            // so the default drop effect applies.
            if (_libraryImportHost == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            // Copy is offered only when at least one path is a share and safe mode does not
            // refuse. Refuses() returning null (no notice) counts as allowed.
            e.Effects = LibraryDrop.SharePaths(e.Data).Count > 0 && _safeModeNotice?.Refuses() != true
                ? DragDropEffects.Copy
                : DragDropEffects.None;

            e.Handled = true;
        }

        private void OnFilesDrop(object sender, DragEventArgs e)
        {
            if (_libraryImportHost == null)
            {
                return;
            }

            var sharePaths = LibraryDrop.SharePaths(e.Data);
            // Null is checked as well as empty, because SharePaths is not shown to always return a
            // list.
            if (sharePaths == null || sharePaths.Count == 0)
            {
                return;
            }

            // The drop is marked handled before the safe-mode check. A refused share is swallowed,
            // not passed on to another handler.
            e.Handled = true;

            if (_safeModeNotice?.Refuses() == true)
            {
                return;
            }

            _libraryImportHost.Open(sharePaths, null);
        }

        private void OnRootNavigationNavigated(NavigationView sender, NavigatedEventArgs args)
        {
            // The header is shown only for SimOsPage pages that ask for it. Every other page
            // collapses it.
            var hasHeader = args.Page is SimOsPage { ShowNavigationHeader: true };
            sender.HeaderVisibility = hasHeader ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowDeviceNavigationItems()
        {
            foreach (var item in _deviceMenuItems)
            {
                RootNavigation.MenuItems.Remove(item);
            }

            _deviceMenuItems.Clear();
            _deviceMenuItems.AddRange(ViewModel.DeviceNavigationViewItems);
            for (var i = 0; i < _deviceMenuItems.Count; i++)
            {
                RootNavigation.MenuItems.Insert(i, _deviceMenuItems[i]);
            }
        }

        private void OnNavigationLifecycleFailed(object? sender, NavigationLifecycleFailedEventArgs e)
        {
            LogNavigationLifecycleFailed(_logger, e);
        }

        /// <summary>Logs an isolated navigation lifecycle failure.</summary>
        internal static void LogNavigationLifecycleFailed(
            ILoggerAdapter<MainWindow> logger, NavigationLifecycleFailedEventArgs e)
        {
            logger.LogWarning(
                "Navigation lifecycle callback failed for {PageType} while {Direction}: {Exception}",
                e.Target.GetType().Name,
                e.IsNavigatingTo ? "entering" : "leaving",
                e.Exception);
        }

        public void SetPageService(INavigationViewPageProvider pageService)
        {
            RootNavigation.SetPageProviderService(pageService);
        }

        public void ShowWindow()
        {
            Show();
        }

        public void CloseWindow()
        {
            Close();
        }

        INavigationView INavigationWindow.GetNavigation()
        {
            return RootNavigation;
        }

        public void SetServiceProvider(IServiceProvider serviceProvider)
        {
        }

        private async void DeviceManagerServiceOnWheelDetectedPostDfu(SimOsUsbDeviceAdapter simOsUsbDeviceAdapter)
        {
            try
            {
                // Don't evaluate a wheel seen mid-DFU until its firmware state is actually
                // known. Bounded, so a device that never gets there doesn't wedge the
                // prompt indefinitely.
                await simOsUsbDeviceAdapter.InitializationSettled.WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Device initialization did not settle within 10s; showing the wheel type prompt anyway.");
            }

            // This is an async void handler, so an exception from the dialog is not caught here.
            await _appDialogService.ShowWheelTypeUpdateAsync(simOsUsbDeviceAdapter);
        }

        public INavigationView GetNavigation()
        {
            return RootNavigation;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // When the shell recreates the taskbar, the tray icon has to be
            // registered again.
            _taskbarCreatedListener = TaskbarCreatedListener.Create(RestoreTrayIcon);
            // Attach needs the window handle, which exists only from OnSourceInitialized onward.
            // That is why this is not done in the constructor.
            _taskbarCreatedListener.Attach(this);
        }

        private void RestoreTrayIcon()
        {
            // After shutdown has started, MainWindow can be null. Skip re-registering then, so the
            // icon is not brought back on a dead app.
            if (Application.Current?.MainWindow is null)
            {
                return;
            }

            TrayIcon.Register();
            _logger.LogInformation("Tray icon re-registered after the shell recreated the taskbar");
        }

        private void ReleaseTrayIcon()
        {
            // The listener is disposed first so that a TaskbarCreated message arriving during
            // teardown cannot register the icon again.
            _taskbarCreatedListener?.Dispose();
            _taskbarCreatedListener = null;
            TrayIcon.Dispose();
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // XButton1 is the mouse back button. When there is no history, the event is passed on
            // unchanged.
            if (e.ChangedButton == MouseButton.XButton1 && RootNavigation.CanGoBack)
            {
                RootNavigation.GoBack();
                e.Handled = true;
            }
            else
            {
                base.OnPreviewMouseDown(e);
            }
        }

        /// <summary>
        /// Suppresses the built-in BrowseBack command at the preview stage; back
        /// navigation is handled by the key and mouse handlers of this window.
        /// </summary>
        private void OnPreviewBrowseBackCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Only BrowseBack is swallowed, so the key and mouse handlers stay the only source of
            // back navigation and a back request is not acted on twice.
            if (ReferenceEquals(e.Command, NavigationCommands.BrowseBack))
            {
                e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Alt must be the only modifier. Ctrl+Alt+Left, for example, does not navigate back.
            if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt && RootNavigation.CanGoBack)
            {
                RootNavigation.GoBack();
                e.Handled = true;
            }
            else if (e.Key == Key.BrowserBack && RootNavigation.CanGoBack)
            {
                RootNavigation.GoBack();
                e.Handled = true;
            }
            else
            {
                base.OnPreviewKeyDown(e);
            }
        }

        protected override async void OnClosing(CancelEventArgs e)
        {
            // Dispatcher.Shutdown closes top-level windows again after host shutdown.
            if (_exitCompleted)
            {
                return;
            }

            var config = ViewModel.ApplicationCore.AppConfiguration;

            // A missing configuration counts as already prompted and not close-to-tray. So with no
            // config, a user close skips the tray question.
            var action = WindowCloseDecision.Decide(
                _sessionEndCoordinator.IsSessionEnding,
                _shutdownInitiated,
                config?.CloseToTrayPrompted ?? true,
                config?.CloseToTray ?? false);

            // On session end, only the tray icon is released, and the close goes ahead without a
            // prompt or a cancel. A modal dialog here would block the logoff.
            if (action == WindowCloseAction.SessionEndShutdown)
            {
                _logger.LogInformation("Session end close - skipping the tray and the close prompts");
                ReleaseTrayIcon();
                return;
            }

            // Cancel before the first await. Once OnClosing yields, WPF has already read e.Cancel,
            // so setting it later would let the window close while the prompts are still running.
            e.Cancel = true;

            // How a user close ends is the exit coordinator's call, with the
            // two modal prompts injected as they are one window's concern.
            var outcome = await _exitCoordinator.RunUserExitAsync(
                action,
                ShowCloseToTrayDialogAsync,
                StopHostWithProgressAsync);

            switch (outcome)
            {
                case UserExitOutcome.HiddenToTray:
                    // Configured close-behaviour: hide, do not shut down.
                    Hide();
                    break;

                // Clear the flag so a later close asks again. Otherwise every later close would
                // skip the prompts as if a shutdown were under way.
                case UserExitOutcome.Cancelled:
                    _shutdownInitiated = false;
                    break;

                default:
                    // Set this before Shutdown so that the re-entrant OnClosing sees it. Setting
                    // it afterwards would be too late.
                    _exitCompleted = true;
                    ReleaseTrayIcon();
                    Application.Current.Shutdown();
                    break;
            }
        }

        private async Task StopHostWithProgressAsync()
        {
            // Marks the shutdown as started so further close requests skip the prompts.
            _shutdownInitiated = true;
            _logger.LogInformation("MainWindow closing - stopping host gracefully");

            ContentDialog? shutdownDialog = null;
            Task? showTask = null;

            try
            {
                shutdownDialog = new ContentDialog(RootContentDialogHost)
                {
                    Title = SimOs.Resources.Strings.ShellStrings.Dialog_Shutdown_Title,
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new ProgressRing
                            {
                                IsIndeterminate = true,
                                Width = 32,
                                Height = 32,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = SimOs.Resources.Strings.ShellStrings.Dialog_Shutdown_Status,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(16, 0, 0, 0),
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    },
                    IsPrimaryButtonEnabled = false,
                    IsSecondaryButtonEnabled = false,
                    CloseButtonText = string.Empty,
                    IsFooterVisible = false
                };

                // Do not await the dialog here, because it only finishes when hidden. The task is
                // kept and awaited after Hide, so a failure in it is observed and not left
                // unobserved.
                showTask = shutdownDialog.ShowAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Could not show shutdown dialog: {Message}", ex.Message);
            }

            // Run off the UI thread so the dialog can paint instead of freezing.
            try
            {
                // StopHostOnceAsync runs on a pool thread, so it must not touch UI objects. Any
                // failure is logged and does not stop the shutdown, which goes on anyway.
                await Task.Run(async () => await ((App)Application.Current).StopHostOnceAsync(true));
            }
            catch (Exception ex)
            {
                _logger.LogError("Error during host shutdown: {Message}", ex.Message);
            }

            _logger.LogInformation("Host stopped - shutting down WPF");

            try
            {
                // Hide and the await are wrapped in a catch-all. Failing to close the progress
                // dialog must never stop the application from exiting.
                shutdownDialog?.Hide(ContentDialogResult.None);
                if (showTask != null)
                {
                    await showTask;
                }
            }
            catch { }
        }

        private async Task<bool?> ShowCloseToTrayDialogAsync()
        {
            var config = ViewModel.ApplicationCore.AppConfiguration;

            var rememberCheckBox = new CheckBox
            {
                Content = SimOs.Resources.Strings.ShellStrings.Dialog_CloseToTray_RememberChoice
            };

            var result = await new ContentDialog(RootContentDialogHost)
            {
                Title = SimOs.Resources.Strings.ShellStrings.Dialog_CloseToTray_Title,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = SimOs.Resources.Strings.ShellStrings.Dialog_CloseToTray_Message,
                            TextWrapping = TextWrapping.Wrap
                        },
                        rememberCheckBox
                    }
                },
                PrimaryButtonText = SimOs.Resources.Strings.ShellStrings.Dialog_CloseToTray_KeepRunning,
                SecondaryButtonText = SimOs.Resources.Strings.CommonStrings.Close,
                CloseButtonText = SimOs.Resources.Strings.CommonStrings.Cancel
            }.ShowAsync();

            // null = cancelled, leave the window open.
            if (result == ContentDialogResult.None)
            {
                return null;
            }

            var keepRunning = result == ContentDialogResult.Primary;

            // Only a ticked box stores the choice. Both flags are written together, so CloseToTray
            // is never read without CloseToTrayPrompted being set.
            if (rememberCheckBox.IsChecked == true)
            {
                config.CloseToTrayPrompted = true;
                config.CloseToTray = keepRunning;
            }

            return keepRunning;
        }

        private void OnTrayShowClick(object sender, RoutedEventArgs e)
        {
            RestoreFromTray();
        }

        private void OnTraySettingsClick(object sender, RoutedEventArgs e)
        {
            RestoreFromTray();
            RootNavigation.Navigate(typeof(SettingsPage));
        }

        private void OnTrayHomeClick(object sender, RoutedEventArgs e)
        {
            RestoreFromTray();
            RootNavigation.Navigate(typeof(DashboardPage));
        }

        private void OnTrayUpdatesClick(object sender, RoutedEventArgs e)
        {
            // Same entry point as the sidebar's update item.
            RestoreFromTray();
            OnUpdateNavItemClick(sender, e);
        }

        private void OnTrayHelpClick(object sender, RoutedEventArgs e)
        {
            RestoreFromTray();
            OpenHelpAndSupport();
        }

        private void OnTrayAboutClick(object sender, RoutedEventArgs e)
        {
            RestoreFromTray();
            RootNavigation.Navigate(typeof(AboutPage));
        }

        private void OnTrayExitClick(object sender, RoutedEventArgs e)
        {
            _exitReasons.Record(ExitReason.TrayExit);
            // Setting this before Close makes WindowCloseDecision treat the close as a real exit,
            // so no close-to-tray prompt is shown for a tray Exit.
            _shutdownInitiated = true;
            Close();
        }

        private void RestoreFromTray()
        {
            WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        /// <summary>
        /// Opens the help center, shared by the title-bar question-mark menu
        /// and the tray menu.
        /// </summary>
        internal void OpenHelpAndSupport()
        {
            RootNavigation.Navigate(typeof(ContentArticleListPage));
        }

        private void OnTrayContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt each time the menu opens, so it shows the current devices and
            // does not keep stale entries.
            TrayDevicesMenu.Items.Clear();

            var devices = _deviceManagerService.Devices;

            // With no devices, a single disabled placeholder is shown so the submenu is never
            // empty.
            if (devices.Count == 0)
            {
                TrayDevicesMenu.Items.Add(new MenuItem
                {
                    Header = SimOs.Resources.Strings.ShellStrings.Nav_NoDevices,
                    IsEnabled = false
                });
                return;
            }

            foreach (var device in devices)
            {
                var label = device.DisplayName;

                if (device.WheelType.HasValue)
                {
                    label = string.Format(
                        System.Globalization.CultureInfo.CurrentUICulture,
                        SimOs.Resources.Strings.ShellStrings.Tray_DeviceWheelTypeFormat,
                        label,
                        device.WheelType);
                }

                // Devices not connected in app mode are listed, but greyed out.
                var isReachable = device.ConnectionState == DeviceConnectionState.ConnectedAppMode;

                if (!isReachable)
                {
                    label = string.Format(
                        System.Globalization.CultureInfo.CurrentUICulture,
                        SimOs.Resources.Strings.ShellStrings.Tray_DeviceDisconnectedFormat,
                        label);
                }

                var deviceMenuItem = new MenuItem { Header = label, IsEnabled = isReachable };
                if (!isReachable)
                {
                    // A disabled menu item may not look dimmed in every theme. The lowered opacity
                    // makes an unreachable device visibly greyed.
                    deviceMenuItem.Opacity = 0.5;
                }
                // A click brings the window back and opens the device's page through its menu
                // entry, as automatic navigation does; a device with no entry (no Link) opens none.
                deviceMenuItem.Click += (_, _) =>
                {
                    RestoreFromTray();
                    if (ViewModel.DeviceNavigationViewItems.FirstOrDefault(item => item.Id == device.MenuItemId) is { } navigationItem)
                    {
                        RootNavigation.Navigate(navigationItem.Id, navigationItem.TargetDataContext);
                    }
                };
                TrayDevicesMenu.Items.Add(deviceMenuItem);
            }
        }

        private void ShowPreReleaseStripe()
        {
            var kind = PreReleaseBuild.Kind;
            // Production builds keep the stripe collapsed, as set in the markup.
            if (kind == PreReleaseKind.None)
            {
                return;
            }

            PreReleaseStripe.SetResourceReference(
                Border.BackgroundProperty,
                PreReleaseBadge.BrushKey(kind));
            PreReleaseStripe.Visibility = Visibility.Visible;
        }

        private void OnHelpClicked(TitleBar sender, RoutedEventArgs args)
        {
            var menu = (ContextMenu)FindResource("TitleBarHelpMenu");

            // Opens the help menu below the title bar's help button.
            menu.PlacementTarget =
                sender.Template?.FindName("PART_HelpButton", sender) as UIElement ?? sender;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void OnHelpCenterMenuClick(object sender, RoutedEventArgs e)
        {
            OpenHelpAndSupport();
        }

        /// <summary>
        /// Opens the account page.
        /// </summary>
        private void OnAccountClick(object sender, RoutedEventArgs e)
        {
            Navigate(typeof(AccountPage));
        }

        /// <summary>
        /// Opens the manufacturer's support portal in the default browser,
        /// started as the desktop user.
        /// </summary>
        private void OnSupportWebsiteMenuClick(object sender, RoutedEventArgs e)
        {
            NativeMethods.RunAsDesktopUser(
                BrowserHelper.GetDefaultBrowserPath(_browserHelperLogger),
                "https://support.gomezsimindustries.com/portal/en/home");
        }

        private void OnUpdateCheckServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(UpdateCheckService.HasUpdatesAvailable))
            {
                return;
            }

            var updateService = ViewModel.UpdateCheckService;

            // PropertyChanged may be raised on a background thread. Invoke marshals the change to
            // the UI thread, and it blocks the caller until that finishes.
            Dispatcher.Invoke(() =>
            {
                var visible = updateService.HasUpdatesAvailable
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // The item is written only on change, so repeated notifications do not cause
                // needless layout passes.
                if (UpdateNavItem.Visibility != visible)
                {
                    UpdateNavItem.Visibility = visible;
                }

                if (TrayUpdatesMenuItem.Visibility != visible)
                {
                    TrayUpdatesMenuItem.Visibility = visible;
                }
            });
        }

        private async void OnUpdateNavItemClick(object sender, RoutedEventArgs e)
        {
            var updateService = ViewModel.UpdateCheckService;
            var contentDialogService = App.GetService<IContentDialogService>();
            // Without a dialog service, the click does nothing.
            if (contentDialogService == null)
            {
                return;
            }

            var selected = await ComponentSelectionDialog.ShowAsync(
                contentDialogService,
                updateService.AvailableSteps,
                updateService.AvailableUpdates,
                SimOs.Resources.Strings.ShellStrings.Nav_UpdatesAvailable,
                SimOs.Resources.Strings.CommonStrings.Update,
                SimOs.Resources.Strings.ShellStrings.Dialog_Update_Message);

            // No value means the selection dialog was dismissed. Nothing is updated then.
            if (selected.HasValue)
            {
                var updater = App.GetService<IComponentUpdateService>();
                if (updater != null)
                {
                    await updater.RunBlockingAsync(selected.Value);
                }
            }
        }
    }
}
