using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Client;
using OpenIddict.Client.SystemIntegration;
using Sentry;
using SimOs.Core;
using SimOs.Core.CrashHandling;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Drivers;
using SimOs.Core.Devices.BrabeTec;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.State;
using SimOs.Core.Diagnostics;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Expo;
using SimOs.Core.Localization;
using SimOs.Core.Installer;
using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Detection;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Core.GameTelemetry.Playback;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Fonts;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Wpf.Ui.Controls;
using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.BrabeTec;
using SimOs.Helpers;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Services.Account;
using SimOs.Services.Backup;
using SimOs.Services.Catalog;
using SimOs.Services.Sharing;
using SimOs.ViewModels;
using SimOs.ViewModels.Catalog;
using SimOs.ViewModels.Library;
using SimOs.Views.Pages;
using SimOs.Views.Pages.Device;
using SimOs.Views.Windows;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Application = System.Windows.Application;

namespace SimOs;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application, IDisposable
{
    /// <summary>
    /// Passed with SessionEndBudget to the session-end teardown.
    /// </summary>
    private static readonly TimeSpan DevicePowerDownBudget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The 3.5 s wait in OnSessionEnding outlasts this 3 s budget by half a second.
    /// </summary>
    private static readonly TimeSpan SessionEndBudget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long the end of a session waits for the teardown before it returns.
    /// </summary>
    private static readonly TimeSpan SessionEndWaitLimit = TimeSpan.FromSeconds(3.5);
    /// <summary>
    /// Shared by every dispatcher exception in the process. OnExit drains whatever summaries it
    /// still holds.
    /// </summary>
    private static readonly RepeatedExceptionGate RepeatedDispatcherExceptions = new(System.TimeProvider.System, TimeSpan.FromSeconds(30), 500);

    /// <summary>
    /// How long a restarted copy waits for the retiring one to give up the
    /// single-instance mutex.
    /// </summary>
    private static readonly TimeSpan RestartHandoffWaitLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Every copy must use the same name, or a second copy does not see the first.
    /// </summary>
    private const string MutexName = "ixtador-simos-app";
    /// <summary>
    /// The number of lines of the previous run's fatal output that are copied into the log.
    /// </summary>
    private const int LoggedFatalErrorLineLimit = 80;
    /// <summary>
    /// Held for the life of the process; OnExit releases and disposes it once the stop has returned
    /// or the deadline has passed.
    /// </summary>
    private readonly SingleInstanceLock _instanceLock;

    private static readonly TimeSpan ExitWaitLimit = TimeSpan.FromSeconds(20);

    // Both of these exist before the host does: they decide what the host starts.
    private static readonly SafeModeState SafeMode = new(false);
    private static readonly Lazy<StartupGuard> StartupGuardAccessor =
        new(() => new StartupGuard(ApplicationLogWriter.DefaultLogDirectory, System.TimeProvider.System),
            LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// ExecutionAndPublication caches an exception thrown by BuildHost. After a failed build, every
    /// later access to Host or GetService throws it again. The handlers that call GetService wrap
    /// it for this reason.
    /// </summary>
    private static readonly Lazy<IHost> HostAccessor =
        new(BuildHost, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Whether Ctrl was held when the app was started, which asks for a safe start.
    /// Read once in <see cref="OnStartup"/>, while the key is still down.
    /// </summary>
    private bool _ctrlHeldAtLaunch;
    private int _closeRequested;

    /// <summary>
    /// Set before anything unwinds, so the host ending underneath the window
    /// that is closing does not close it a second time.
    /// </summary>
    private volatile bool _uiInitiatedShutdown;

    private readonly SingleRunAsyncOperation _stopOperation;

    public App()
    {
        // Created first, so every path to StopHostOnceAsync finds it.
        _stopOperation = new SingleRunAsyncOperation(StopHostCoreAsync);

        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Catches crashes that occur off the UI thread, where Dispatcher.UnhandledException cannot.
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

        // Two copies at once corrupts both of them, which is the one reason to
        // refuse a second launch. The second copy still hands its command line
        // to the one already running.
        var waitedForRestart = SafeStartCommandLine.TryGetAwaitedProcessId(
            Environment.GetCommandLineArgs(),
            out var awaitedProcessId);
        var handoffStarted = Stopwatch.GetTimestamp();
        _instanceLock = new SingleInstanceLock(MutexName);
        // A copy started by a restart waits up to 60 s for the retiring copy to give up the lock;
        // any other copy does not wait.
        var instanceOutcome = _instanceLock.Acquire(waitedForRestart, RestartHandoffWaitLimit);

        // Logged on the path that ends here, which otherwise leaves no trace
        // of how long the retiring copy kept this one waiting.
        if (instanceOutcome != SingleInstanceOutcome.Acquired)
        {
            SingleInstanceLock.AppendToHandoffLog(
                ApplicationLogWriter.DefaultLogDirectory,
                SingleInstanceLock.DescribeNotAcquired(
                    DateTimeOffset.Now,
                    Environment.ProcessId,
                    instanceOutcome,
                    waitedForRestart ? awaitedProcessId : null,
                    Stopwatch.GetElapsedTime(handoffStarted)));

            // Bounded by ConnectTimeout, so a running copy that does not answer cannot hold this
            // one open.
            AppInstanceChannel.Send(
                AppInstanceChannel.PipeName,
                AppInstanceMessage.FromCommandLine(Environment.GetCommandLineArgs()),
                AppInstanceChannel.ConnectTimeout);
            // The process ends here: no WPF startup, no Sentry, no host.
            Environment.Exit(0);
            return;
        }

        // What the runtime printed on the way down is otherwise lost with the
        // shell that printed it.
        FatalErrorLog.RedirectStandardError(ApplicationLogWriter.DefaultLogDirectory);

        // Only when consent is on.
        if (!CrashReporting.IsEnabledInConfiguration(ApplicationCore.ConfigurationFilePath)) return;

        // One scrubber serves both events and breadcrumbs. When consent is off, the constructor
        // has already returned and Sentry stays off for the whole run.
        var scrubber = CrashReportScrubber.ForCurrentUser();

        SentrySdk.Init(options =>
        {
            // Under Program Files for a machine-wide install: Sentry's cache
            // would otherwise probe there (and fail) on first use.
            var cachePath = Path.Combine(UserDocuments.Folder,
                "IXTADOR simOS", "sentry-cache");
            // Creates the cache folder up front; it is left alone when it already exists.
            Directory.CreateDirectory(cachePath);

            options.AutoSessionTracking = true;
            options.SendClientReports = true;
            options.SendDefaultPii = false;
            // Runs on each event before it is sent; breadcrumbs are scrubbed before they are
            // recorded.
            options.SetBeforeSend(scrubber.Scrub);
            options.SetBeforeBreadcrumb(scrubber.Scrub);
            options.AttachStacktrace = true;
            options.CacheDirectoryPath = cachePath;
            options.Dsn = "https://public-key@sentry.example/0";
            options.DetectStartupTime = StartupTimeDetectionMode.Fast;
            options.DiagnosticLevel = SentryLevel.Warning;
            options.EnableScopeSync = true;
            options.Release = "ixtador-simos@" + BuildVersionHelper.GetReleaseString(true);
            options.Environment = ApplicationEnvironment.Config.ToString();
            // Start-up blocks for up to 2 s while events cached from earlier runs are sent.
            options.InitCacheFlushTimeout = TimeSpan.FromSeconds(2);
            // One scope for all threads, so scope changes made on any thread apply to every event.
            options.IsGlobalModeEnabled = true;
            // Every transaction is sent.
            options.TracesSampleRate = 1.0;
        });
    }

    /// <summary>
    /// Disposes the host and releases resources.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private static IHost BuildHost()
    {
        // The appsettings files are looked up under the working directory, which depends on how
        // the app was launched.
        var builder = new HostBuilder()
            .UseContentRoot(Directory.GetCurrentDirectory())
            .ConfigureLogging(ConfigureLogging)
            .UseDefaultServiceProvider((_, options) =>
            {
                // Scope validation and resolution validation are development-only.
                // They must be disabled to avoid performance overhead in production.
                var isDevelopment = ApplicationEnvironment.Config == ApplicationEnvironmentType.Development;
                options.ValidateScopes = isDevelopment;
                options.ValidateOnBuild = isDevelopment;
            })
            .ConfigureAppConfiguration(ConfigureAppConfiguration)
            .ConfigureHostConfiguration(configBuilder =>
            {
                // The arguments include the executable path as the first element.
                ConfigureHostConfiguration(configBuilder, Environment.GetCommandLineArgs());
            })
            .ConfigureServices(ConfigureServices);

        return builder.Build();
    }

    /// <summary>
    /// Gets the service of type <typeparamref name="T"/> from the <see cref="IServiceProvider"/>.
    /// </summary>
    /// <typeparam name="T">The type of service object to get.</typeparam>
    /// <returns>A service object of type <typeparamref name="T"/>.-or- null if there is no service
    /// object of type <typeparamref name="T"/>.</returns>
    public static T? GetService<T>() where T : class
    {
        return Host.Services.GetService(typeof(T)) as T;
    }

    /// <summary>
    /// Provides access to the app host.
    /// </summary>
    private static IHost Host => HostAccessor.Value;
    /// <summary>
    /// Resolved once from the command line. ConfigureServices reads it while the host is being
    /// built, and HandleStartupAsync reads it again later.
    /// </summary>
    private static ExpoStartup ExpoStartup => ExpoStartupAccessor.Value;
    private static readonly Lazy<ExpoStartup> ExpoStartupAccessor =
        new(() => ExpoCommandLine.Resolve(Environment.GetCommandLineArgs(), ExpoBuild.StartupFolder),
            LazyThreadSafetyMode.ExecutionAndPublication);

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Read first, before the splash, while the key is still down.
        _ctrlHeldAtLaunch = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

        // Before the splash opens: brushes and skins are static resources
        // resolved when each window is constructed.
        AppearanceBootstrap.Apply();
        CultureBootstrap.Apply();
        EnumDisplayNames.Register(CommonStrings.ResourceManager);

        LiveCharts.Configure(config =>
        {
            config.AddDarkTheme();
        });

        var splashScreen = new SplashScreenWindow(new SplashScreenViewModel());
        splashScreen.Show();

        // Not awaited, so OnStartup returns and the dispatcher can paint the splash.
        // BuildHostAndStartAsync resumes on the dispatcher after each await.
        _ = BuildHostAndStartAsync(splashScreen);
    }

    /// <summary>
    /// Builds the host off the dispatcher, where it can take seconds, and only
    /// hands the splash work to a handler once it exists.
    /// </summary>
    private async Task BuildHostAndStartAsync(SplashScreenWindow splashScreen)
    {
        if (!await TryBuildHostAsync(splashScreen)) return;

        // Wired once the host exists, because the image source logs through the host's logger.
        DashboardAssetBootstrap.Apply(
            AppContext.BaseDirectory,
            DashboardsFolder.ForCurrentUser(),
            Host.Services.GetRequiredService<ILoggerAdapter<App>>());

        await HandleStartupAsync(splashScreen);
    }

    /// <returns><c>true</c> once the host exists.</returns>
    private async Task<bool> TryBuildHostAsync(SplashScreenWindow splashScreen)
    {
        try
        {
            // Forces the Lazy host on a pool thread. The await returns to the dispatcher, and an
            // exception thrown by BuildHost surfaces here.
            await Task.Run(() => Host);
            return true;
        }
        catch (Exception ex)
        {
            // With no host, the recorder cannot be resolved; RecordExitReason swallows that.
            RecordExitReason(ExitReason.StartupFailure, ex.GetType().Name);
            Sentry.SentrySdk.CaptureException(ex);
            splashScreen.Close();
            ShowCrashWindowOrFallback(ex);
            // Exit code 1 marks a failed start.
            if (!Dispatcher.HasShutdownStarted) Shutdown(1);
            return false;
        }
    }

    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        SessionEndCoordinator coordinator;
        try
        {
            // GetService throws ObjectDisposedException once the host has been disposed.
            coordinator = GetService<SessionEndCoordinator>()!;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        if (coordinator == null) return;

        coordinator.MarkSessionEnding(e.ReasonSessionEnding.ToString());

        // Run where the host's context is null. The devices are powered down
        // first, then the host is stopped.
        var teardown = Task.Run(() => coordinator.RunTeardownAsync(
            _ => PowerDownDevicesAsync(),
            _ => StopHostOnceAsync(uiInitiated: true),
            DevicePowerDownBudget,
            SessionEndBudget));

        // Returning ends the session, so this has to wait.
        try { teardown.Wait(SessionEndWaitLimit); }
        catch (AggregateException) { }
    }

    /// <summary>
    /// A completed task when no device manager resolves, so the teardown can always await it.
    /// </summary>
    private static Task PowerDownDevicesAsync()
    {
        try
        {
            return GetService<IDeviceManagerService>()?.PowerDownDevicesAsync() ?? Task.CompletedTask;
        }
        catch (ObjectDisposedException)
        {
            // GetService invokes the host's services delegate, which throws
            // once StopAsync has disposed the container.
            return Task.CompletedTask;
        }
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        // Summaries still held are written out before the host stops and the logger goes away.
        foreach (var summary in RepeatedDispatcherExceptions.Drain())
        {
            LogRepeatedExceptionSummary(summary);
        }
        // Recorded before the stop, while the container can still resolve the monitor.
        RecordApplicationExit(e.ApplicationExitCode);

        // A stop stuck while tearing down controllers must not keep the process
        // alive. The instance lock is released once the stop has returned, or
        // once the deadline has passed and the exit goes ahead.
        if (!ExitCompletion.Complete(
            () => StopHostOnceAsync(uiInitiated: false),
            ExitWaitLimit,
            release: () => { _instanceLock.Release(); _instanceLock.Dispose(); }))
        {
            try
            {
                GetService<ILoggerAdapter<App>>()?.LogWarning(
                    "Host shutdown did not finish within {Seconds} seconds; exiting anyway",
                    ExitWaitLimit.TotalSeconds);
            }
            catch
            {
                // Nothing left to write this to.
            }
        }
    }

    private static void RecordApplicationExit(int exitCode)
    {
        try { GetService<RunLifetimeMonitor>()?.RecordExit(exitCode); }
        catch { /* writing the diary never gets to end a shutdown */ }
    }

    /// <summary>
    /// The app's own reason for ending, when it has one.
    /// </summary>
    private static void RecordExitReason(ExitReason reason, string? detail = null)
    {
        try { GetService<ExitReasonRecorder>()?.Record(reason, detail); }
        catch { /* writing the diary never gets to end a shutdown */ }
    }

    private static async Task ExitExpoApplicationAsync()
    {
        // Before the host stops, so the diary keeps this reason.
        RecordExitReason(ExitReason.ExpoWindowClose);
        // Stopped with uiInitiated so that the ApplicationStopping bridge leaves the window to
        // this path.
        if (Current as App is { } app)
            await app.StopHostOnceAsync(uiInitiated: true);
        // Invoke runs inline on the UI thread and blocks other callers until Shutdown has been
        // called.
        Current?.Dispatcher.Invoke(() =>
        {
            if (Current != null && !Current.Dispatcher.HasShutdownStarted)
                Current.Shutdown();
        });
    }

    /// <summary>
    /// Stops the host exactly once when no graceful close has begun it.
    /// Safe to call from anywhere — re-entrant calls return the same task.
    /// </summary>
    public Task StopHostOnceAsync(bool uiInitiated = false)
    {
        // Set before the run starts, and volatile, because the ApplicationStopping callback reads
        // it on whichever thread is stopping the host.
        if (uiInitiated) _uiInitiatedShutdown = true;
        return _stopOperation.RunAsync();
    }

    private async Task StopHostCoreAsync()
    {
        const int timeoutSeconds = 15;
        // One 15 s token covers both the helper shutdown and the host stop. If the helper takes 10
        // s, StopAsync has 5 s left. The 2 s flush and the dispose are outside it. OnExit waits 20
        // s in all, which leaves room for 15 + 2.
        var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            // A helper that does not answer must not hold the process open
            // past the shutdown deadline.
            try
            {
                var helper = Host.Services.GetService<SimOs.Services.HelperProcessClient>();
                if (helper != null)
                    await helper.ShutdownAsync().WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { /* deadline passed: dispose regardless */ }
            catch { /* the child may already be gone */ }

            // Bounded so a stop that hangs cannot pin the host open.
            try
            {
                // StopAsync raises ApplicationStopping, so the bridge registered in
                // HandleStartupAsync runs during this call. _uiInitiatedShutdown has to be set
                // before this point, or the bridge closes the window a second time.
                await Host.StopAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Deadline reached — fall through to the best-effort flush.
            }
            catch (Exception)
            {
                // Host may already be stopped or partially disposed.
            }

            // Flush pending Sentry events (bounded) before the process exits.
            try { await SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* telemetry never blocks shutdown */ }

            try { GetService<ILoggerAdapter<App>>()?.LogInformation("Host stopped; disposing it"); }
            catch { /* logging never blocks shutdown */ }

            // Recorded before the dispose below, after which GetService throws
            // ObjectDisposedException.
            RecordApplicationExit(0);

            try
            {
                // DisposeAsync lets async-disposable singletons finish their disposal; plain
                // Dispose is the fallback.
                if (Host is IAsyncDisposable disposableHost)
                    await disposableHost.DisposeAsync().ConfigureAwait(false);
                else
                    Host.Dispose();
            }
            catch
            {
                // Host already disposed by framework shutdown — nothing to do.
            }
        }
        finally
        {
            timeoutCts.Dispose();
        }
    }

    /// <summary>
    /// Logs whether crash dumps are armed, and why not when they are not.
    /// </summary>
    private static void LogCrashDumpArming(ILoggerAdapter<App> logger)
    {
        if (CrashDumpBootstrap.DumpsArmed)
        {
            logger.LogInformation(
                "Crash dumps armed; writing to {Directory}",
                CrashDumpBootstrap.CrashDumpDirectory);
            return;
        }

        logger.LogWarning(
            "Crash dumps are not armed; a stack overflow or runtime abort leaves no dump. {Reason}",
            CrashDumpBootstrap.ArmingFailure
            ?? "The relaunch was skipped.");
    }

    /// <summary>
    /// Where the runtime's own fatal-error text goes, and what the previous run
    /// said on its way down.
    /// </summary>
    private static void LogFatalErrorCapture(ILoggerAdapter<App> logger)
    {
        var path = FatalErrorLog.FilePath;
        if (path != null)
        {
            logger.LogInformation("Fatal runtime errors are written to {Path}", path);
        }
        else
        {
            logger.LogWarning(
                "Fatal runtime errors are not captured; a stack overflow leaves no report. {Reason}",
                FatalErrorLog.RedirectFailure ?? "Standard error was not redirected.");
        }

        var preserved = FatalErrorLog.PreviousRunOutput;
        if (preserved is null) return;

        // Whole in the file; bounded here.
        var lines = preserved.Split('\n', LoggedFatalErrorLineLimit + 1);
        // Split with a count of 81 leaves the rest in the last piece. Text of 200 lines logs its
        // first 80, and the trailing \r of CRLF text is trimmed from the end. Text of 80 lines or
        // fewer is logged unchanged.
        var report = lines.Length > LoggedFatalErrorLineLimit
            ? string.Join('\n', lines, 0, LoggedFatalErrorLineLimit).TrimEnd('\r')
            : preserved;

        logger.LogError(
            "The previous run wrote a fatal runtime error:{NewLine}{Report}",
            Environment.NewLine,
            report);
    }

    private static void RouteComponentRenderFaults(ILoggerAdapter<App> logger)
    {
        // Render faults from components go to this logger from here on.
        ComponentRenderDiagnostics.SetFaultSink(logger.LogError);
    }

    /// <summary>
    /// The font families declared but left out because their files cannot be opened.
    /// </summary>
    private static void LogUnavailableFonts(ILoggerAdapter<App> logger)
    {
        foreach (var (token, font) in AppFontFamilies.UnavailableMembers)
        {
            logger.LogWarning(
                "Font family {Family} was left out of {Token}; its font files cannot be opened. {Reason}",
                font.Name, token, font.Reason);
        }
    }

    private static void LogExpoStartup(ILoggerAdapter<App> logger)
    {
        var startup = ExpoStartup;
        if (!startup.Requested) return;

        // An error is logged in place of any warning.
        if (startup.Error is { } error)
        {
            logger.LogError("Expo mode did not start: {Error}", error);
        }
        else if (startup.Warning is { } warning)
        {
            logger.LogWarning("Expo mode: {Warning}", warning);
        }
    }

    /// <summary>
    /// Before the crash window, since ShowCrashWindowOrFallback() may shut the application down.
    /// </summary>
    private static void RecordCrashForNextStart()
    {
        // A failure here is swallowed so that the crash window still opens.
        try { StartupGuardAccessor.Value.RecordCrash(); }
        catch { /* The crash window is not waiting on a file count. */ }
    }

    /// <summary>
    /// Decides whether this start runs in safe mode.
    /// </summary>
    private async Task DecideSafeStartAsync(bool previousRunWasClean, ILoggerAdapter<App> logger)
    {
        // Expo records nothing and decides nothing here.
        if (ExpoStartup.Requested) return;

        var guard = StartupGuardAccessor.Value;

        var safeByRequest = _ctrlHeldAtLaunch
            || SafeStartCommandLine.IsSafeRequested(Environment.GetCommandLineArgs());

        var decision = guard.Decide(previousRunWasClean, safeByRequest);

        logger.LogInformation(
            "Startup guard: {Decision} ({Count} unclean starts in a row)",
            decision,
            guard.State.ConsecutiveUncleanStarts);

        // Any decision other than Normal or OfferSafeMode starts in safe mode without asking.
        var safeMode = decision switch
        {
            StartupDecision.Normal => false,
            StartupDecision.OfferSafeMode => await OfferSafeModeAsync(
                guard.State.ActiveContentDescriptions),
            _ => true,
        };

        if (decision == StartupDecision.OfferSafeMode)
            guard.DropSlotsOfUnknownWheels([]);

        if (!safeMode) return;

        // This is the same instance that is registered as a singleton. Options and services that
        // read IsActive when they are first resolved see safe mode only if they are resolved after
        // this line, for example the embedded web server setting for sign-in.
        SafeMode.Activate();
        logger.LogWarning("Safe mode is on: only the bundled LED profiles load and no LED profile choice is saved");
    }

    private static Task<bool> OfferSafeModeAsync(IReadOnlyList<string> activeContent)
    {
        // Modal and raised before the main window exists.
        var window = new SafeModeOfferWindow(activeContent);
        // Blocks in a nested message loop; the Task only wraps the answer.
        window.ShowDialog();
        return Task.FromResult(window.ChoseSafeMode);
    }

    private static void QueueCommandLineImport(ILoggerAdapter<App> logger)
    {
        var message = AppInstanceMessage.FromCommandLine(Environment.GetCommandLineArgs());
        // Only an OpenImportCandidate message that carries a path is queued.
        if (message == null || message.Type != AppInstanceMessageType.OpenImportCandidate || message.Path == null)
            return;

        // A refused path is still reported to the queue, so the refusal can be shown.
        if (AppInstanceMessage.RejectImportCandidatePath(message.Path) is { } rejection)
        {
            logger.LogWarning("The file named on the command line was not opened: {Reason}", rejection);
            Host.Services.GetRequiredService<IImportCandidateQueue>().ReportRefusedPath();
            return;
        }

        logger.LogInformation("The command line offered an LED profile file for import");
        Host.Services.GetRequiredService<IImportCandidateQueue>().Enqueue(message.Path);
    }

    private async Task HandleStartupAsync(SplashScreenWindow splashScreen)
    {
        var logger = Host.Services.GetRequiredService<ILoggerAdapter<App>>();
        logger.LogInformation("=== Early Init ===");

        LogCrashDumpArming(logger);
        LogFatalErrorCapture(logger);
        RouteComponentRenderFaults(logger);
        LogUnavailableFonts(logger);

        // Must run before DecideSafeStartAsync, which reads PreviousRun. A null PreviousRun is
        // passed on as a clean previous run.
        var lifetimeMonitor = Host.Services.GetRequiredService<RunLifetimeMonitor>();
        lifetimeMonitor.Start();

        try
        {
            // Started before Host.StartAsync, so a second launch can reach this copy while the splash
            // is up. The same instance is also registered as an IHostedService, so Host.StartAsync
            // starts it again, and its StartAsync has to accept a second call.
            await Host.Services.GetRequiredService<IAppInstanceHostedService>().StartAsync(CancellationToken.None);
            logger.LogInformation("Instance activation listener started");

            await DecideSafeStartAsync(
                lifetimeMonitor.PreviousRun == null,
                logger);

            // Queued before the core's Initialize, so what was opened with the
            // app is the first thing offered.
            QueueCommandLineImport(logger);

            // Graceful OS-initiated close (session end, Task Manager End Task,
            // logoff, shutdown) raises ApplicationStopping. Hook it before the
            // awaited startup chain below so a close during startup still
            // reaches the window.
            var appLifetime = Host.Services.GetRequiredService<IHostApplicationLifetime>();
            appLifetime.ApplicationStopping.Register(() =>
            {
                if (_uiInitiatedShutdown) return; // a window ending the host asked for it

                RecordExitReason(ExitReason.HostStopping);
                // Only the first stop signal closes the window; later ones return here.
                if (Interlocked.Exchange(ref _closeRequested, 1) != 0) return;
                // Posted without waiting, so the thread that is stopping the host is never held by the
                // UI thread.
                Current?.Dispatcher?.BeginInvoke(() =>
                {
                    var app = Application.Current;
                    if (app == null) return;

                    var mainWindow = app.MainWindow;
                    // Closing the main window lets its own close handling run; without a loaded
                    // window, the application is shut down directly.
                    if (mainWindow != null && mainWindow.IsLoaded &&
                        !mainWindow.Dispatcher.HasShutdownStarted)
                    {
                        mainWindow.Close();
                    }
                    else if (!app.Dispatcher.HasShutdownStarted)
                    {
                        app.Shutdown();
                    }
                });
            });
            logger.LogInformation("Lifetime bridge registered");

            LogExpoStartup(logger);

            // Service 1: Initialize core (settings, logging, device manager)
            var appCore = Host.Services.GetRequiredService<ApplicationCore>();
            logger.LogInformation("Initialize Application Core");
            await appCore.InitializeAsync();

            // Provide the dialog service to the splash screen's view model
            splashScreen.ViewModel.AppDialogService = new Services.AppDialogService(splashScreen);

            // Service 2: Splash show + progress + game detection
            await splashScreen.ViewModel.PerformStartupAsync(
                appCore,
                Host.Services.GetRequiredService<ILoggerAdapter<SplashScreenViewModel>>());

            logger.LogInformation("Starting Host");
            // Hosted services start only here, after the core and the splash work have finished.
            await Host.StartAsync();
            logger.LogInformation("Host started");

            // Marked only once the host has started.
            Host.Services.GetRequiredService<IImportCandidateQueue>().MarkShellReady();

            // Only a start outside safe mode counts as completed.
            if (!SafeMode.IsActive)
                StartupGuardAccessor.Value.RecordStartupCompleted();

            if (ExpoStartup.Options != null)
            {
                logger.LogInformation("Expo mode is on; game detection is not run");
                // ExpoControlViewModel is transient, so each call builds a new one.
                Current?.Dispatcher.Invoke(() => ExpoControlWindow.ShowInstance(() => GetService<ExpoControlViewModel>()!));
            }
            else
            {
                // Not awaited; a failure is logged under the method's name.
                Host.Services.GetRequiredService<IGameDetectionService>()
                    .DetectAllAsync().FireAndForget(logger, nameof(IGameDetectionService.DetectAllAsync));
            }
        }
        catch (Exception ex)
        {
            RecordExitReason(ExitReason.StartupFailure, ex.GetType().Name);
            logger.LogError($"Startup failed: {ex}");
            Sentry.SentrySdk.CaptureException(ex);

            // Flush the Sentry event queue before shutting down
            try { await Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)); } catch { /* telemetry never blocks */ }

            Current?.Dispatcher.Invoke(() =>
            {
                if (splashScreen.IsLoaded)
                {
                    splashScreen.Close();
                    logger.LogInformation("Splash screen closed");
                }
            });

            // Show before anything else is torn down.
            Current?.Dispatcher.Invoke(() => ShowCrashWindowOrFallback(ex));

            Current?.Dispatcher.Invoke(() =>
            {
                if (Current != null && !Current.Dispatcher.HasShutdownStarted)
                    Current.Shutdown(1);
            });
        }
    }

    /// <summary>
    /// Catches exceptions that escape dispatcher handling and short-circuits redundant ones.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The second argument marks the exception as fatal unless the classifier calls it
        // NonFatal.
        var outcome = RepeatedDispatcherExceptions.Observe(
            e.Exception,
            CrashSeverityClassifier.Classify(e.Exception) != CrashSeverity.NonFatal);
        // Marked handled for every exception, fatal or not, so WPF never ends the process on its
        // own; shutting down is left to the crash window or the storm limit below.
        e.Handled = true;

        // A repeat is written to the log as a summary and is not sent to Sentry again.
        if (!outcome.IsFirst)
        {
            LogRepeatedExceptionSummary(outcome.Summary!);
            // While a crash window is open, repeats never shut the app down underneath it.
            if (outcome.StormLimitReached && !_isShowingCrashWindow)
            {
                RecordCrashForNextStart();
                RecordExitReason(ExitReason.UnhandledException, e.Exception.GetType().Name);
                Application.Current?.Shutdown(1);
            }
            return;
        }

        LogUnhandledException(e.Exception);
        Sentry.SentrySdk.CaptureException(e.Exception);

        // No Sentry flush here: this fires on the dispatcher, and a
        // synchronous wait there would stall the UI thread.
        CrashExceptionRouter.Route(
            e.Exception,
            ShowCrashWindowOrFallback,
            ShowNonFatalNotice);
    }

    private static void LogRepeatedExceptionSummary(RepeatedExceptionSummary summary)
    {
        if (summary is null) return;

        try
        {
            var logger = GetService<ILoggerAdapter<App>>();
            logger?.LogError(
                $"Dispatcher exception repeated {summary.Suppressed} times since the last report: {summary.Signature}");
        }
        catch
        {
            // The crash pipeline must never block shutdown.
        }
    }

    /// <summary>
    /// The process is usually ending when this returns, so the flush blocks, bounded to 2 s.
    /// </summary>
    private static void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // Records, logs and reports the exception, then flushes the report.
        if (e.ExceptionObject is not Exception ex) return;

        RecordExitReason(ExitReason.UnhandledException, ex.GetType().Name);
        LogUnhandledException(ex);
        Sentry.SentrySdk.CaptureException(ex);

        try
        {
            Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
        }
        catch
        {
            // Telemetry failures must not affect crash handling.
        }
    }

    /// <summary>
    /// Runs on the finalizer thread. Without a logger, the fault is marked observed here.
    /// </summary>
    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            if (GetService<ILoggerAdapter<App>>() is { } logger)
            {
                UnobservedTaskFaultLogger.Log(logger, e);
                return;
            }
        }
        catch { /* telemetry never crashes the app */ }

        e.SetObserved();
    }

    private static void LogUnhandledException(Exception exception)
    {
        try
        {
            if (GetService<ILoggerAdapter<App>>() is { } logger &&
                GetService<ApplicationLogWriter>() is { } logWriter)
            {
                // Needs both the logger and the log writer; otherwise nothing is written.
                UnhandledExceptionLogger.Log(logger, logWriter, exception);
            }
        }
        catch { /* telemetry never crashes the app */ }
    }

    private bool _isShowingCrashWindow;

    private void ShowCrashWindowOrFallback(Exception exception)
    {
        // Never stack a second crash window behind the first.
        if (_isShowingCrashWindow) return;
        // ShowDialog runs a nested message loop, so another dispatcher exception can arrive while
        // this window is open.
        _isShowingCrashWindow = true;

        // Recorded first: the window below may end the process itself.
        RecordCrashForNextStart();

        try
        {
            // The Turn off box gets a handler only when a loaded configuration can save the
            // choice.
            var window = new UnhandledExceptionWindow(
                exception,
                SentrySdk.IsEnabled,
                // Only when something can answer it.
                TryGetLoadedConfiguration() == null
                    ? null
                    : TurnOffCrashReports);
            var owner = Current?.MainWindow;
            // A window that has not been shown cannot be an owner; setting it would throw.
            if (owner != null && owner.IsLoaded)
                window.Owner = owner;
            window.ShowDialog();
        }
        catch (Exception exFallback)
        {
            SentrySdk.CaptureException(exFallback);
            System.Windows.MessageBox.Show(CrashStrings.Crash_FallbackMessage, CrashStrings.Crash_WindowTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Reset even when the fallback ran, so a later crash can still show a window.
            _isShowingCrashWindow = false;
        }

        // Recorded after the window has closed, then the app ends with exit code 1.
        RecordExitReason(ExitReason.UnhandledException, exception.GetType().Name);

        // When the app is already shutting down, Shutdown() is skipped.
        if (!Dispatcher.HasShutdownStarted)
            Shutdown(1);
    }

    /// <summary>
    /// Turns the loaded configuration's consent off and stops Sentry when the
    /// crash window's "Turn off" box is ticked.
    /// </summary>
    private static void TurnOffCrashReports()
    {
        try
        {
            if (TryGetLoadedConfiguration() is { } configuration)
            {
                configuration.CrashReportsEnabled = false;
                // Blocks until the consent is saved; a failure is swallowed and Stop below still
                // runs.
                configuration.SaveAsync(ApplicationCore.ConfigurationFilePath).GetAwaiter().GetResult();
            }
        }
        catch { /* the running session stops reporting either way */ }

        // Runs even when saving failed, so this session stops reporting either way.
        CrashReporting.Stop();
    }

    /// <summary>
    /// The configuration <see cref="ApplicationCore"/> has loaded, or <c>null</c>
    /// when the host has not been built or cannot be resolved.
    /// </summary>
    private static AppConfiguration? TryGetLoadedConfiguration()
    {
        try
        {
            // Checked first so that the crash path never builds the host itself. After a failed
            // build IsValueCreated stays false, so this returns null instead of rethrowing.
            return HostAccessor.IsValueCreated
                ? GetService<ApplicationCore>()?.AppConfiguration
                : null;
        }
        catch
        {
            // The window that explains the problem must stay reachable.
            return null;
        }
    }

    private void ShowNonFatalNotice(Exception exception)
    {
        try
        {
            // The snackbar is shown for 5 s.
            GetService<IThreadContextAwareSnackbarService>()?.Show(
                CrashStrings.Crash_NoticeTitle,
                CrashStrings.Crash_NoticeMessage,
                ControlAppearance.Danger,
                null,
                TimeSpan.FromSeconds(5));
        }
        catch (Exception notifyFailure)
        {
            SentrySdk.CaptureException(notifyFailure);
        }
    }

    /// <summary>
    /// Attaches the log file to the active Sentry scope so the crash report can include it.
    /// </summary>
    private void AttachLogFileToSentryEvent()
    {
        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            var logFile = Host.Services.GetService<ApplicationLogWriter>()?.LogFileLocation;
            if (!string.IsNullOrEmpty(logFile))
            {
                scope.AddAttachment(logFile);
            }
        });
    }

    #region Host Configuration and lifetime management 
    private static void ConfigureHostConfiguration(IConfigurationBuilder config, string[]? args)
    {
        if (args != null && args.Length > 0)
        {
            // add the command line options to the configuration
            config.AddCommandLine(args);
        }
    }
    private static void ConfigureAppConfiguration(HostBuilderContext hostBuilderContext, IConfigurationBuilder configurationBuilder)
    {
        // configure the application's hosting environment
        var hostingEnvironment = hostBuilderContext.HostingEnvironment;
        // Overrides any environment name that came from host configuration.
        hostingEnvironment.EnvironmentName = ApplicationEnvironment.Config.ToString();

        if (hostingEnvironment.IsEnvironment("Development"))
        {
            var appName = hostingEnvironment.ApplicationName;
            if (appName != null && appName.Length > 0)
            {
                var appAssembly = System.Reflection.Assembly.Load(new System.Reflection.AssemblyName(hostingEnvironment.ApplicationName));
                if (appAssembly != null)
                    configurationBuilder.AddUserSecrets(appAssembly, optional: true, reloadOnChange: true);
            }
        }

        // Later sources win: a SIMOS_ environment variable overrides both JSON files. The prefix
        // is dropped, so SIMOS_IxtadorServices__X becomes IxtadorServices:X.
        configurationBuilder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .AddJsonFile($"appsettings.{hostingEnvironment.EnvironmentName}.json", optional: true, reloadOnChange: true)
            .AddEnvironmentVariables(prefix: "SIMOS_");
    }

    private static void AddAccountSignIn(IServiceCollection services)
    {
        // Client-only: this app registers no resource server.
        services.AddOpenIddict()
            .AddClient(options =>
            {
                // The keys are new on each run. Tokens are not stored by OpenIddict;
                // DpapiTokenStore keeps them.
                options.AllowAuthorizationCodeFlow()
                    .AllowRefreshTokenFlow()
                    .AddEphemeralEncryptionKey()
                    .AddEphemeralSigningKey()
                    .DisableTokenStorage(); // token persistence is our own DPAPI store

                // OpenIddict's activation handling and pipe server are off; a second launch
                // reaches this copy through AppInstanceChannel.
                options.UseSystemIntegration()
                    .UseSystemBrowser()
                    .DisableActivationHandling()
                    .DisableActivationRedirection()
                    .DisablePipeServer();
                options.UseSystemNetHttp()
                    .SetProductInformation(typeof(App).Assembly);
            });

        // Configured when the options are built, so the issuer follows the IxtadorServices
        // settings.
        services.AddOptions<OpenIddict.Client.OpenIddictClientOptions>()
            .Configure<IOptions<SimOs.Core.Network.IxtadorServicesOptions>>((options, ixtadorServices) =>
            {
                options.Registrations.Add(new OpenIddict.Client.OpenIddictClientRegistration
                {
                    Issuer = ixtadorServices.Value.ResolveBaseUrl(),
                    ClientId = SimOs.Services.Account.OpenIddictAccountTokenClient.ClientId,
                    RedirectUri = SimOs.Services.Account.OpenIddictAccountTokenClient.RedirectUri,
                    Scopes = { "openid", "offline_access", "simos.backup", "simos.catalog" },
                });
            });

        // No embedded web server for the sign-in redirect in safe mode.
        services.AddOptions<OpenIddict.Client.SystemIntegration.OpenIddictClientSystemIntegrationOptions>()
            .Configure<SafeModeState>((options, safeMode) =>
                options.EnableEmbeddedWebServer = !safeMode.IsActive);
    }

    private static IHttpClientBuilder AddIxtadorServicesClient<TClient>(IServiceCollection services)
        where TClient : class
    {
        // The account, the catalogue and the backups answer from one host,
        // which comes from settings.
        return services.AddHttpClient<TClient>((provider, client) =>
                client.BaseAddress = provider.GetRequiredService<IOptions<IxtadorServicesOptions>>().Value.ResolveBaseUrl())
            .UseSocketsHttpHandler((handler, _) =>
            {
                // Connections re-resolve DNS periodically without holding up
                // any single request.
                handler.PooledConnectionLifetime = TimeSpan.FromMinutes(15);
            })
            .SetHandlerLifetime(Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Configures the services for the application.
    /// </summary>
    /// <param name="hostBuilderContext"></param>
    /// <param name="services"></param>
    internal static void ConfigureServices(HostBuilderContext hostBuilderContext, IServiceCollection services)
    {
        // Turns off the console lifetime's status messages.
        services.Configure<ConsoleLifetimeOptions>(static options => options.SuppressStatusMessages = true);
        // A BackgroundService that faults does not stop the host.
        services.Configure<HostOptions>(static hostOptions => hostOptions.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);

        services.AddSingleton(_ => new ApplicationLogWriter(ApplicationLogWriter.DefaultLogDirectory));

        // The same static instance that DecideSafeStartAsync activates.
        services.AddSingleton(SafeMode);
        // The same guard the crash handlers record into.
        services.AddSingleton(_ => StartupGuardAccessor.Value);

        // Logger adapter services
        services.AddSingleton(typeof(ILoggerAdapter<>), typeof(LoggerAdapter<>));

        services.AddHttpClient();
        services.AddHttpClient<IxtadorApiClient>();
        services.AddHttpClient<AsyncDownloader>();
        services.Configure<IxtadorServicesOptions>(hostBuilderContext.Configuration.GetSection("IxtadorServices"));

        // One service status reading, shared with the settings page.
        AddIxtadorServicesClient<IxtadorServiceStatus>(services);
        // AddHttpClient<T> registers T as transient. This factory resolves one instance and keeps
        // it for the life of the container, along with its HttpClient. Callers share it only
        // through the interface; resolving IxtadorServiceStatus directly gives a new instance each
        // time.
        services.AddSingleton<IIxtadorServiceStatus>(provider =>
            provider.GetRequiredService<IxtadorServiceStatus>());

        // The sign-in itself.
        AddAccountSignIn(services);
        services.AddSingleton<DpapiTokenStore>();
        services.AddSingleton<IAccountTokenClient, OpenIddictAccountTokenClient>();
        services.AddSingleton<AccountSession>();
        services.AddSingleton<IAccountSession>(provider => provider.GetRequiredService<AccountSession>());

        AddIxtadorServicesClient<AccountHandoff>(services);
        services.AddSingleton<IAccountHandoff>(provider => provider.GetRequiredService<AccountHandoff>());
        AddIxtadorServicesClient<AccountProfileClient>(services);
        services.AddSingleton<IAccountProfileClient>(provider =>
            provider.GetRequiredService<AccountProfileClient>());

        AddIxtadorServicesClient<BackupApiClient>(services);
        services.AddSingleton<IBackupApiClient>(provider => provider.GetRequiredService<BackupApiClient>());

        AddIxtadorServicesClient<CatalogApiClient>(services);
        services.AddSingleton<ICatalogApiClient>(provider => provider.GetRequiredService<CatalogApiClient>());

        // Catalogue downloads can be large; PooledConnectionLifetime
        // re-resolves DNS periodically without holding up any single transfer.
        services.AddHttpClient("catalog-downloads")
            .UseSocketsHttpHandler((handler, _) =>
                handler.PooledConnectionLifetime = TimeSpan.FromMinutes(15))
            .SetHandlerLifetime(Timeout.InfiniteTimeSpan);

        services.AddSingleton<CatalogInstallService>();
        services.AddSingleton<ICatalogInstallService>(provider => provider.GetRequiredService<CatalogInstallService>());
        services.AddSingleton<CatalogUpdateService>();
        services.AddSingleton<ICatalogUpdateService>(provider => provider.GetRequiredService<CatalogUpdateService>());
        // The hosted service is the same singleton that the interfaces return.
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<CatalogUpdateService>());
        services.AddSingleton<ICatalogThumbnailLoader, CatalogThumbnailLoader>();

        services.AddSingleton<OnlineFeatures>();
        services.AddSingleton<CatalogNavigationViewModel>();

        // Sidebar view models
        services.AddSingleton(provider => new SidebarLastInputViewModel(
            provider.GetRequiredService<IDeviceManagerService>(),
            System.TimeProvider.System,
            Application.Current.Dispatcher));
        services.AddSingleton<SidebarTelemetrySourceViewModel>();

        // Register Backup services
        services.AddSingleton<BackupStateStore>();
        services.AddSingleton<BackupRunner>();
        services.AddSingleton<IBackupRunner>(provider => provider.GetRequiredService<BackupRunner>());
        services.AddSingleton<RestoreService>();
        services.AddSingleton<IRestoreService>(provider => provider.GetRequiredService<RestoreService>());

        services.AddSingleton<ApplicationCore>();
        services.AddHostedService<ApplicationHostService>();
        services.AddSingleton<AppInstanceHostedService>();
        services.AddSingleton<IAppInstanceHostedService>(serviceCollection => serviceCollection.GetRequiredService<AppInstanceHostedService>());
        // The concrete class, the interface and the hosted service all resolve to one instance.
        services.AddSingleton<IHostedService, AppInstanceHostedService>(serviceCollection => serviceCollection.GetRequiredService<AppInstanceHostedService>());
        services.AddSingleton<AppUpdateManager>();
        services.AddSingleton<SimOs.Core.Diagnostics.IDiagnosticBundleExporter>(
            serviceCollection => serviceCollection.GetRequiredService<SimOs.Core.Diagnostics.DiagnosticsService>());
        services.AddTransient<SimOsFirmwareUpdateManager>();
        services.AddTransient<UnifiedControllerFirmwareUpdateManager>();

        // Device manager service
        services.AddSingleton<DeviceManagerHostedService>();
        services.AddSingleton<IDeviceManagerService>(serviceCollection => serviceCollection.GetRequiredService<DeviceManagerHostedService>());
        // The concrete class, the interface and the hosted service all resolve to one instance.
        services.AddSingleton<IHostedService, DeviceManagerHostedService>(serviceCollection => serviceCollection.GetRequiredService<DeviceManagerHostedService>());

        // Core navigation and window services
        services.AddSingleton<INavigationViewPageProvider, NavigationViewPageProvider>();
        services.AddSingleton<ITaskBarService, TaskBarService>();
        services.AddSingleton<IThreadContextAwareSnackbarService, ThreadContextAwareSnackbarService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IContentDialogService, ContentDialogService>();

        // Register AppDialogService and its interface
        // Use Dispatcher to create the window on the UI thread correctly since it's called from the host background thread on startup
        services.AddSingleton(sp => new AppDialogService(Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow)));
        services.AddSingleton<IAppDialogService>(sp => sp.GetRequiredService<AppDialogService>());

        services.AddSingleton<TaskDialogService>();
        services.AddSingleton<ITaskDialogService>(sp => sp.GetRequiredService<TaskDialogService>());
        services.AddSingleton<IComponentUpdateService>(sp => sp.GetRequiredService<TaskDialogService>());

        // Main window and page view models / pages
        services.AddScoped<INavigationWindow, MainWindow>();
        services.AddScoped<MainWindowViewModel>();

        services.AddSingleton<DashboardPage>();

        services.AddSingleton<BrabeTecBoardsViewModel>(sp =>
        {
            // One port catalogue is shared by the updater and the view model.
            var portCatalog = new WindowsSerialPortCatalog();
            return new BrabeTecBoardsViewModel(
                new BrabeTecBoardUpdater(new SystemSerialTransport(), portCatalog, System.TimeProvider.System),
                portCatalog,
                new WindowsSerialPortWatcher(),
                new ThreadPoolBrabeTecWorkRunner(),
                sp.GetService<ILoggerAdapter<BrabeTecBoardsViewModel>>());
        });

        // Dashboard VM — registered as singleton so only ONE instance is ever created.
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<WheelTesterPage>();

        services.AddSingleton<AboutPage>();
        services.AddSingleton<AboutViewModel>();

        services.AddSingleton<LibraryPage>();
        services.AddSingleton<SimOs.ViewModels.Library.LibraryViewModel>();
        services.AddSingleton<LibraryItemsViewModel>();
        services.AddSingleton<SimOs.ViewModels.Library.LibraryItemActions>();
        services.AddSingleton<CatalogViewModel>();

        services.AddSingleton<OpenSourceLicensesPage>();
        services.AddSingleton<OpenSourceLicensesViewModel>();

        services.AddSingleton<SettingsPage>();
        services.AddSingleton<SettingsViewModel>();

        services.AddSingleton<AccountBackupViewModel>();
        services.AddSingleton<AccountProfileViewModel>();
        services.AddSingleton<AccountTitleBarViewModel>();
        services.AddSingleton<AccountPage>();

        services.AddSingleton<ContentArticleListPage>();
        services.AddSingleton<ContentArticleListViewModel>();

        services.AddSingleton<TroubleshooterPage>();
        services.AddSingleton<TroubleshooterViewModel>();

        services.AddTransient<ContentArticlePage>();
        services.AddTransient<ContentArticleViewModel>();

        services.AddTransient<UnifiedDevicePage>();

        services.AddTransient<TelemetryTimelineViewModel>();

        services.Configure<DeviceListenerSettings>(hostBuilderContext.Configuration.GetSection("DeviceListener"));

        // Register USB device APIs
        services.AddUsbDeviceApis(typeof(ApplicationCore).Assembly);

        services.AddSingleton<InstallationStepRegistry>(provider =>
        {
            var registry = new InstallationStepRegistry(provider);
            InstallationStepsConfiguration.ConfigureSteps(registry);
            return registry;
        });

        // Game Telemetry dispatcher - uses the DI-injected queue
        services.AddSingleton<TelemetryDispatcher>(provider =>
        {
            var queue = provider.GetRequiredService<IAsyncFrameAwareQueue<SimOs.Models.TelemetryData>>();
            // Optional: the dispatcher is built with null when no RecordingManager is registered.
            var recordingManager = provider.GetService<SimOs.Services.RecordingManager>();
            var dispatcher = new TelemetryDispatcher(queue, recordingManager);
            // Started when it is first resolved, not when the host starts.
            dispatcher.Start();
            return dispatcher;
        });

        // register hosted service
        services.AddSingleton<GameTelemetryHostedService>();
        services.AddSingleton<IGameTelemetryHostedService>(serviceCollection => serviceCollection.GetRequiredService<GameTelemetryHostedService>());
        services.AddSingleton<IHostedService, GameTelemetryHostedService>(serviceCollection => serviceCollection.GetRequiredService<GameTelemetryHostedService>());

        RegisteredServiceRegistrations.AddRegisteredServicesForLandeTor(services);

        // Reusable dashboard renderer (eliminates code duplication with test page)
        services.AddDashboardRenderingServices();

        // Posts UI work without waiting, and hands over ExitExpoApplicationAsync as the way to
        // close the app.
        services.AddTransient<ExpoControlViewModel>(serviceCollection =>
        {
            return new ExpoControlViewModel(
                serviceCollection.GetRequiredService<IExpoWheelDirectory>(),
                serviceCollection.GetRequiredService<IDeviceLedProfileSelector>(),
                serviceCollection.GetRequiredService<IExpoDashboardThumbnailSource>(),
                serviceCollection.GetRequiredService<IDashboardManager>(),
                System.TimeProvider.System,
                action => Current?.Dispatcher.BeginInvoke(action),
                ExitExpoApplicationAsync,
                null,
                null,
                serviceCollection.GetRequiredService<IFolderOpener>().OpenFolder,
                serviceCollection.GetRequiredService<IFolderOpener>().OpenFile,
                serviceCollection.GetRequiredService<IDeviceLedControl>());
        });
        // Invoke blocks the caller until the UI thread has run the action.
        services.AddSingleton<ExpoFirmwareViewModel>(serviceCollection => new ExpoFirmwareViewModel(
            serviceCollection.GetRequiredService<ExpoFirmwareUpdater>(),
            action => Current!.Dispatcher.Invoke(action)));

        // Hosted services start in the order they are registered and stop in reverse.
        services.AddHostedService<SimHubScreenRestorationHostedService>();

        services.AddHostedService<DriverServiceRecoveryHostedService>();

        services.AddHostedService<RFactor2PluginPrompt>();

        services.AddHostedService<DeliberateRecoveryTripReturner>();

        // Read once, while the host is built. When NullDevicePersistence is added, a
        // single-service resolution picks the last registration.
        var manufacturing = new ManufacturingModeSetting();
        services.AddSingleton(manufacturing);

        // In manufacturing mode nothing persists device assignments between runs.
        if (manufacturing.IsEnabled)
            services.AddSingleton<IDevicePersistence, NullDevicePersistence>();

        if (ExpoStartup.Options is { } expoOptions)
        {
            ConfigureExpoServices(services, expoOptions);
        }
    }

    private static void ConfigureExpoServices(IServiceCollection services, ExpoModeOptions options)
    {
        // The same options the startup was resolved with.
        services.AddSingleton(options);

        // With Recordings empty, a folder named expo gives expo\recordings. An absolute Recordings
        // path replaces the folder entirely.
        var recordingsFolder = Path.Combine(options.Folder,
            string.IsNullOrWhiteSpace(options.Config.Recordings) ? "recordings" : options.Config.Recordings);

        services.AddSingleton(provider => new ExpoRecordingLibrary(
            recordingsFolder,
            provider.GetRequiredService<IbtPlaybackImporter>(),
            provider.GetRequiredService<SimOs.Core.Logging.ILoggerAdapter<ExpoRecordingLibrary>>(),
            provider.GetRequiredService<ILoggerFactory>(),
            Random.Shared));

        services.AddSingleton(provider =>
        {
            var recordings = provider.GetRequiredService<ExpoRecordingLibrary>();

            // Every feed plays from the recordings, whatever the resolver is asked for.
            return new ExpoFeedResolver(
                _ => TelemetryFeed.Create(
                    queue => recordings.CreateSource(queue)));
        });

        // Registered after the default services, so a single resolution returns this one.
        services.AddSingleton<ITelemetryFeedResolver>(provider => provider.GetRequiredService<ExpoFeedResolver>());

        services.AddSingleton(provider => new ExpoModeService(
            options,
            provider.GetRequiredService<IDeviceManagerService>(),
            provider.GetRequiredService<ExpoFeedResolver>(),
            provider.GetRequiredService<IDashboardManager>(),
            provider.GetRequiredService<IDevicePersistence>(),
            provider.GetRequiredService<IGameTelemetryManager>(),
            provider.GetRequiredService<ApplicationCore>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<ILoggerAdapter<ExpoModeService>>(),
            System.TimeProvider.System,
            Random.Shared, // A random seed each run, or every launch replays one run.
            provider.GetRequiredService<ExpoRecordingLibrary>()));
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<ExpoModeService>());
        services.AddSingleton<IExpoWheelDirectory>(provider => provider.GetRequiredService<ExpoModeService>());
    }
    #endregion

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _instanceLock.Dispose();
        }
    }
}
