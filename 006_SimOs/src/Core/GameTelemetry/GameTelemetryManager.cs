/*
 * Selects and runs one game telemetry API at a time. The API is either a key the user picked or,
 * in Auto mode, whichever candidate game the process detector finds running on a timer. Public
 * switch and clear calls and every timer poll take the same one-slot semaphore, so API changes and
 * Auto evaluations never overlap. A switch resolves the API as a keyed service, disposes the
 * previous one, clears the dispatcher cache, tells the recording manager the new source, then
 * initializes the API and starts it listening. The observable connection state and message are set
 * by these steps, by the API's own status events if it raises them, and by the dispatcher's stale
 * signal.
 */
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Resources.Strings;
using SimOs.Core.Installer.Services;
using SimOs.Core.GameTelemetry.Detection;
using System.Globalization;
using System.Linq;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Owns the active telemetry API, the auto polling timer, and the car data sync trigger.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameTelemetryManager))]
public sealed partial class GameTelemetryManager : ObservableRecipient, IGameTelemetryManager
{
    private readonly TelemetryDispatcher _dispatcher;
    private readonly ILoggerAdapter<GameTelemetryManager> _logger;
    private readonly SimOs.Services.RecordingManager _recordingManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILovelyCarDataAutoSyncTrigger _lovelyCarDataAutoSyncTrigger;
    private readonly IGameProcessDetector? _processDetector;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Serializes SwitchApiAsync, ClearCurrentApiAsync and PollAutoAsync, so a timer tick cannot
    /// replace Current while a manual switch is still initializing it.
    /// </summary>
    private readonly SemaphoreSlim _autoGate = new(1, 1);
    /// <summary>
    /// Null whenever Auto is off; StartAutoPolling only creates it when null, so choosing Auto
    /// again keeps a single timer.
    /// </summary>
    private ITimer? _autoTimer;
    private bool _disposed;
    /// <summary>
    /// Remembers the exact instance whose event handler is attached, so the handler can be removed
    /// from that instance before it is disposed or replaced.
    /// </summary>
    private ITelemetryApiConnectionReporter? _statusReporter;

    public GameTelemetryManager(
        IServiceProvider serviceProvider,
        ILoggerAdapter<GameTelemetryManager> logger,
        SimOs.Services.RecordingManager recordingManager,
        TelemetryDispatcher dispatcher,
        ILovelyCarDataAutoSyncTrigger lovelyCarDataAutoSyncTrigger,
        IGameProcessDetector? processDetector = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(recordingManager);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(lovelyCarDataAutoSyncTrigger);
        _serviceProvider = serviceProvider;
        _logger = logger;
        _recordingManager = recordingManager;
        _dispatcher = dispatcher;
        _lovelyCarDataAutoSyncTrigger = lovelyCarDataAutoSyncTrigger;
        _processDetector = processDetector;
        // Without a supplied provider the system clock drives the Auto timer; a supplied one
        // controls when ticks fire.
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Removed again in Dispose, so the dispatcher no longer calls into a disposed manager.
        _dispatcher.StaleStateChanged += OnDispatcherStaleStateChanged;
    }

    [ObservableProperty]
    public partial TelemetryConnectionState ConnectionState { get; private set; }

    [ObservableProperty]
    public partial string ConnectionStatusMessage { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsAutoActive { get; private set; }

    /// <summary>The game Auto has currently switched telemetry to, or null when none is running.</summary>
    [ObservableProperty]
    public partial string? AutoGameKey { get; private set; }

    public void Dispose() => Dispose(disposing: true);

    public IGameTelemetryApi? Current { get; private set; }

    /// <summary>
    /// The literal key "Auto" turns polling on and evaluates at once instead of waiting a full
    /// interval. Any other key stops Auto first, so a later poll cannot override the manual choice.
    /// </summary>
    public async Task SwitchApiAsync(string apiKey)
    {
        _logger.LogInformation($"SwitchApiAsync called with apiKey: '{apiKey}'");

        await _autoGate.WaitAsync();
        try
        {
            if (apiKey == "Auto")
            {
                StartAutoPolling();
                await EvaluateAutoAsync();
                return;
            }

            StopAutoPolling();
            await SwitchToApiAsync(apiKey);
        }
        finally
        {
            _autoGate.Release();
        }
    }

    /// <summary>
    /// Also stops Auto, so the cleared state is not undone by the next poll picking a running game.
    /// </summary>
    public async Task ClearCurrentApiAsync()
    {
        await _autoGate.WaitAsync();
        try
        {
            StopAutoPolling();
            await ClearApiAsync();
        }
        finally
        {
            _autoGate.Release();
        }
    }

    /// <summary>Timer callback. Never throws into the timer, which would kill process detection.</summary>
    internal async Task PollAutoAsync()
    {
        // Covers ticks that were already scheduled when Dispose ran.
        if (_disposed)
            return;

        try
        {
            // Dispose disposes the semaphore, so a tick that races with disposal ends up here and
            // returns quietly.
            await _autoGate.WaitAsync();
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        try
        {
            // A tick may have waited on the gate while a manual switch stopped Auto; rechecking
            // under the gate makes that tick do nothing.
            if (IsAutoActive)
                await EvaluateAutoAsync();
        }
        catch (Exception error)
        {
            _logger.LogError("Auto could not switch to the running game: {Error}", error.Message);
        }
        finally
        {
            _autoGate.Release();
        }
    }

    private void StartAutoPolling()
    {
        IsAutoActive = true;
        // First tick comes after one PollInterval, then one every PollInterval. The task is
        // discarded because PollAutoAsync catches and logs its own errors.
        _autoTimer ??= _timeProvider.CreateTimer(
            _ => _ = PollAutoAsync(),
            state: null,
            dueTime: AutoTelemetrySource.PollInterval,
            period: AutoTelemetrySource.PollInterval);
    }

    private void StopAutoPolling()
    {
        _autoTimer?.Dispose();
        _autoTimer = null;
        IsAutoActive = false;
        AutoGameKey = null;
    }

    private async Task EvaluateAutoAsync()
    {
        var currentGame = AutoGameKey;
        // Moves the current game to the front of the list given to the detector, e.g. current "B"
        // with candidates A, B, C yields B, A, C.
        var candidates = currentGame is null
            ? AutoTelemetrySource.CandidateGameKeys
            : new[] { currentGame }.Concat(AutoTelemetrySource.CandidateGameKeys.Where(key => key != currentGame)).ToArray();

        // With no detector injected, running stays null and Auto behaves as if no game were
        // running.
        var running = _processDetector?.FindFirstRunning(candidates);

        // The running game is already selected, so its telemetry stays live.
        if (running is not null && running == currentGame && Current is not null)
            return;

        // An API is only cleared if one is loaded, so repeated empty polls do not disable
        // presenters on every tick. The state and Auto label are still reset each time.
        if (running is null)
        {
            AutoGameKey = null;
            if (Current is not null)
            {
                _logger.LogInformation("Auto found no running game; waiting for one");
                await ClearApiAsync();
            }

            // Replaces the empty message ClearApiAsync leaves with the Auto waiting label.
            ConnectionState = TelemetryConnectionState.Inactive;
            ConnectionStatusMessage = AutoTelemetrySource.FormatLabel(null);
            return;
        }

        _logger.LogInformation($"Auto found '{running}' running");
        // Set before switching, so once Current is assigned the next poll matches it and returns
        // early.
        AutoGameKey = running;
        try
        {
            await SwitchToApiAsync(running);
        }
        catch
        {
            // Cleared so the next poll tries this game again.
            AutoGameKey = null;
            throw;
        }
    }

    /// <summary>
    /// Shared by manual and Auto switches. The old API is disposed and the cache cleared before the
    /// recording manager and the new API start, so data cached from the previous source is dropped
    /// first.
    /// </summary>
    private async Task SwitchToApiAsync(string apiKey)
    {
        var resolvedApi = _serviceProvider.GetKeyedService<IGameTelemetryApi>(apiKey);
        // An unknown key leaves no API loaded and rewrites the saved selection to "None"; this
        // path returns without throwing.
        if (resolvedApi is null)
        {
            _logger.LogWarning($"No API registered for key '{apiKey}', falling back to None");
            await ClearApiAsync();

            // A user-picked game may have been uninstalled since it was saved.
            var settings = _serviceProvider.GetService<ApplicationCore>();
            if (settings?.AppConfiguration is not null)
                settings.AppConfiguration.SelectedTelemetryApi = "None";
            return;
        }

        _logger.LogInformation($"Resolved API type: {resolvedApi.GetType().Name}");

        // Fire-and-forget car data sync.
        _lovelyCarDataAutoSyncTrigger.TriggerAsync(CancellationToken.None);

        // Dispose the current API before initializing the new one
        if (Current != null && !ReferenceEquals(Current, resolvedApi))
        {
            DetachStatusReporter();
            _logger.LogInformation($"Disposing current API: {Current.GetType().Name}");
            if (Current is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        // Runs even when the same instance is reselected.
        _dispatcher.ClearCache();
        _logger.LogInformation("Cleared telemetry cache");

        // Notify recording that the telemetry source changed, passing the API key
        await _recordingManager.SetSourceAsync(apiKey);

        // Assigned before InitializeAsync. If initialization or StartListing throws, Current still
        // holds that API, and the next clear or switch disposes it.
        Current = resolvedApi;
        AttachStatusReporter(Current);
        _logger.LogInformation($"Switched to API: {Current.GetType().Name}");

        _logger.LogInformation($"Calling InitializeAsync on {Current.GetType().Name}");
        try
        {
            await Current.InitializeAsync();

            // Switching only selects which telemetry source is allowed to drive presenters.
            // It must not switch LED output off, so re-enable whatever a previous clear disabled.
            if (!_dispatcher.PresentersEnabled)
            {
                _dispatcher.EnableAllPresenters();
                _logger.LogInformation("Re-enabled presenters for new API");
            }

            _dispatcher.SetDisplayBrightness(255);
            _logger.LogInformation("Restored display brightness to 255.");

            _logger.LogInformation($"Calling StartListing on {Current.GetType().Name}");
            await Current.StartListing();

            // Stays Polling until the dispatcher reports fresh data, which moves it to Connected
            // in OnDispatcherStaleStateChanged.
            ConnectionState = TelemetryConnectionState.Polling;
            ConnectionStatusMessage = FormatStatus(SettingsStrings.Telemetry_Status_WaitingFormat, Current.GetDisplayName());
            _logger.LogInformation($"SwitchApiAsync completed successfully for '{apiKey}', state set to Polling");
        }
        catch (Exception ex)
        {
            _logger.LogError("Error while switching to API '{0}': {1}", apiKey, ex);
            ConnectionState = TelemetryConnectionState.Error;
            ConnectionStatusMessage = SettingsStrings.Telemetry_Status_Error;
            // Rethrown to SwitchApiAsync callers and to EvaluateAutoAsync; on the timer path
            // PollAutoAsync logs it.
            throw;
        }
    }

    /// <summary>
    /// Presenters are disabled even when no API is loaded. SwitchToApiAsync re-enables them after
    /// its next successful initialization.
    /// </summary>
    private async Task ClearApiAsync()
    {
        await _dispatcher.DisableAllPresentersAsync();
        _logger.LogInformation("Disabled all presenters (LEDs turned off)");

        if (Current != null)
        {
            DetachStatusReporter();
            _logger.LogInformation($"Clearing current API: {Current.GetType().Name}");
            if (Current is IDisposable disposable)
            {
                disposable.Dispose();
            }
            Current = null;
            // Cleared only when an API was actually unloaded; with none loaded the cache is left
            // as is.
            _dispatcher.ClearCache();
            _logger.LogInformation("Cleared telemetry cache");
        }

        ConnectionState = TelemetryConnectionState.Inactive;
        ConnectionStatusMessage = string.Empty;
        _logger.LogInformation("Connection state reset to Inactive");
    }

    /// <summary>
    /// Detaches first, so at most one API is subscribed. APIs that do not implement the reporter
    /// interface change state only through the switch steps and the stale signal.
    /// </summary>
    private void AttachStatusReporter(IGameTelemetryApi api)
    {
        DetachStatusReporter();
        if (api is not ITelemetryApiConnectionReporter reporter)
        {
            return;
        }

        _statusReporter = reporter;
        reporter.ConnectionStatusChanged += OnApiConnectionStatusChanged;
    }

    private void DetachStatusReporter()
    {
        if (_statusReporter is null)
        {
            return;
        }

        _statusReporter.ConnectionStatusChanged -= OnApiConnectionStatusChanged;
        _statusReporter = null;
    }

    /// <summary>
    /// Whatever the API reports overrides the last value set by a switch or the stale handler,
    /// until the next stale change.
    /// </summary>
    private void OnApiConnectionStatusChanged(TelemetryConnectionState state, string message)
    {
        ConnectionState = state;
        ConnectionStatusMessage = message;
        _logger.LogInformation($"API reported connection state: {state}");
    }

    /// <summary>
    /// Stale data only demotes Connected to Polling. Fresh data promotes any other state, including
    /// Error or Inactive, to Connected. Ignored when no API is selected.
    /// </summary>
    private void OnDispatcherStaleStateChanged(bool isStale)
    {
        if (Current == null)
        {
            return;
        }

        if (isStale)
        {
            if (ConnectionState == TelemetryConnectionState.Connected)
            {
                ConnectionState = TelemetryConnectionState.Polling;
                ConnectionStatusMessage = FormatStatus(SettingsStrings.Telemetry_Status_WaitingFormat, Current.GetDisplayName());
                _logger.LogInformation("Telemetry went stale. Connection state set to Polling");
            }
        }
        else if (ConnectionState != TelemetryConnectionState.Connected)
        {
            ConnectionState = TelemetryConnectionState.Connected;
            ConnectionStatusMessage = FormatStatus(SettingsStrings.Telemetry_Status_ConnectedFormat, Current.GetDisplayName());
            _logger.LogInformation("Telemetry frames received. Connection state set to Connected");
        }
    }

    /// <summary>
    /// Uses the current culture, so the game name is inserted under the user's locale rules.
    /// </summary>
    private static string FormatStatus(string template, string gameName)
        => string.Format(CultureInfo.CurrentCulture, template, gameName);

    /// <summary>
    /// Runs only once. It unsubscribes from the dispatcher, stops the timer, disposes the gate so
    /// late polls exit through ObjectDisposedException, and disposes the current API. Presenters
    /// are not disabled and the cache is not cleared here.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            _dispatcher.StaleStateChanged -= OnDispatcherStaleStateChanged;
            _autoTimer?.Dispose();
            _autoTimer = null;
            _autoGate.Dispose();
            DetachStatusReporter();
            if (Current != null)
            {
                _logger.LogInformation($"Disposing current API: {Current.GetType().Name}");
                if (Current is IDisposable disposable)
                {
                    disposable.Dispose();
                }
                Current = null;
            }
        }

        _disposed = true;
    }
}
