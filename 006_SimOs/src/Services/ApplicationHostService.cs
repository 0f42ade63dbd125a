using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SimOs.Core;
using SimOs.Core.Expo;
using SimOs.Core.Installer;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;
using SimOs.Views.Pages;
using SimOs.Views.Windows;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui;

namespace SimOs.Services;

/// <summary>
/// Worker service to start application services
/// </summary>
public class ApplicationHostService : IHostedService
{
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly ILoggerAdapter<ApplicationHostService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly ApplicationCore _applicationCore;
    private readonly IFirstTimeSetup _firstTimeSetup;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILovelyCarDataAutoSyncTrigger _lovelyCarDataAutoSyncTrigger;
    private readonly UpdateCheckService _updateCheckService;

    /// <summary>
    /// The DI scope that owns the resolved UI services (<c>INavigationWindow</c> &amp; friends).
    /// Held for the app's activation lifetime and disposed in <see cref="StopAsync"/>.
    /// </summary>
    private readonly IServiceScope _activationScope;
    /// <summary>
    /// 0 means live and 1 means disposed; this is an int so Interlocked.Exchange can flip it.
    /// </summary>
    private int _activationScopeDisposed;

    private INavigationWindow? _navigationWindow;

    public ApplicationHostService(
        IServiceScopeFactory serviceScopeFactory,
        IDeviceManagerService deviceManagerService,
        ILoggerAdapter<ApplicationHostService> logger,
        ApplicationCore applicationCore,
        IFirstTimeSetup firstTimeSetup,
        IHostApplicationLifetime lifetime,
        ILovelyCarDataAutoSyncTrigger lovelyCarDataAutoSyncTrigger,
        UpdateCheckService updateCheckService)
    {
        // UI services are resolved from this scope rather than the root provider, so disposing it
        // in StopAsync releases them.
        _activationScope = serviceScopeFactory.CreateScope();
        _deviceManagerService = deviceManagerService;
        _serviceProvider = _activationScope.ServiceProvider;
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        _applicationCore = applicationCore;
        _firstTimeSetup = firstTimeSetup;
        _lifetime = lifetime;
        _lovelyCarDataAutoSyncTrigger = lovelyCarDataAutoSyncTrigger;
        _updateCheckService = updateCheckService;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await HandleActivationAsync();
    }

    /// <summary>
    /// Triggered when The application host service is stopping.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Halt the background update checks first: a check still in flight must be drained before
        // the scope it resolves from is disposed.
        await _updateCheckService.StopPeriodicChecksAsync();

        // The interlock makes a second StopAsync a no-op, so the scope is disposed only once.
        if (Interlocked.Exchange(ref _activationScopeDisposed, 1) == 0)
        {
            _activationScope.Dispose();
        }
    }

    private async Task HandleActivationAsync()
    {
        // If no main window is open yet, create and show one.
        if (!System.Windows.Application.Current.Windows
                .OfType<MainWindow>()
                .Any())
        {
            // The as-cast plus the null-forgiving call assumes INavigationWindow is registered and
            // resolves to a Window; the cast to Window below assumes this too.
            _navigationWindow = _serviceProvider.GetService(typeof(INavigationWindow)) as INavigationWindow;

            _navigationWindow!.ShowWindow();

            // Capture the window before the splash is closed, so a minimized start still has a main
            // window to hide to the tray.
            var shell = (Window)_navigationWindow;

            // The first navigation is intentionally device-neutral. Device-specific defaults belong
            // to the pages that load detail.
            CloseSplashScreens();
            // The splash is closed before navigating, so the first page never renders behind a
            // splash window.
            _navigationWindow.Navigate(typeof(DashboardPage));

            // MainWindow is set only after the splash closes, since Application.MainWindow may
            // otherwise still point at the splash window.
            System.Windows.Application.Current.MainWindow = shell;

            if (_applicationCore.AutoNavigateToDeviceMigrationNoticePending
                && _navigationWindow is MainWindow mainWindow)
            {
                mainWindow.ViewModel.ShowAutoNavigateToDeviceMigrationNotice();
            }

            // A start that should leave the main window hidden lets the window render once, then
            // hides it; otherwise the window is brought to the foreground.
            if (ExpoBuild.MainWindowStartsHidden(ExpoBuild.IsExpoBuild, _applicationCore.AppConfiguration.StartMinimized))
            {
                // Awaiting an empty Render-priority callback lets the window finish one layout and
                // render pass before Hide.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Render);
                shell.Hide();
            }
            else
            {
                // Restore before Activate: Activate alone moves the window to the foreground but leaves
                // it minimized.
                if (shell.WindowState == WindowState.Minimized)
                    shell.WindowState = WindowState.Normal;
                shell.Activate();
            }
        }

        // The sweep also covers the case where a main window already existed.
        CloseSplashScreens();

        // LED-source onboarding prompts once the window is up.
        _serviceProvider.GetService<ILedSourceOnboarding>()?.Start();

        // If the host has already started, Register runs the callback straight away, so post-start
        // work is never skipped.
        _lifetime.ApplicationStarted.Register(OnHostStarted);
    }

    private void CloseSplashScreens()
    {
        var windows = System.Windows.Application.Current.Windows
            .OfType<SplashScreenWindow>()
            .ToList();

        foreach (var window in windows)
        {
            window.Close();
            _logger.LogInformation("Splash screen closed");
        }
    }

    private async Task RunAfterHostStartedAsync()
    {
        // Run the first-time setup when it is pending; otherwise start the car data sync right
        // after startup.
        if (_firstTimeSetup.IsPending)
        {
            await _firstTimeSetup.RunAsync();
        }
        else
        {
            // The sync task is not awaited, so setup continues without waiting on it; any fault it
            // raises is not observed here.
            _lovelyCarDataAutoSyncTrigger.TriggerAsync(default);
        }

        // New-wheel setup, for wheels connected during this session.
        _serviceProvider.GetService<INewWheelSetup>()?.Start();

        // Background update checks.
        _updateCheckService.StartPeriodicChecks();
    }

    /// <summary>
    /// Runs the post-start work on the UI thread once the host has started.
    /// </summary>
    private void OnHostStarted()
    {
        // Post back to the UI thread: RunAfterHostStartedAsync touches dispatcher-affined UI state.
        var app = System.Windows.Application.Current;
        // Application.Current is null once WPF has shut down, so there is no dispatcher left to
        // post to.
        if (app is null)
        {
            return;
        }

        // Unwrap turns the nested Task<Task> into the inner task, so faults from the async body
        // reach FireAndForget's logging.
        app.Dispatcher
            .InvokeAsync(RunAfterHostStartedAsync)
            .Task
            .Unwrap()
            .FireAndForget(_logger, nameof(RunAfterHostStartedAsync));
    }
}
