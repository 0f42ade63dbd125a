using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.GameTelemetry.Ams2;
using SimOs.Core.GameTelemetry.Detection;
using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Resources.Strings;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Telemetry provider for Automobilista 2. The game ships a native shared
/// memory map; the map is only created once a session loads, so the API
/// connects lazily and reports the distinct "map absent" and "unsupported
/// version" states the settings status line shows.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameTelemetryApi), Key = "ams2")]
public class Ams2TelemetryApi : TelemetryApiBase, ITelemetryApiConnectionReporter
{
    /// <summary>
    /// About one poll per 60 Hz frame.
    /// </summary>
    private const int PollIntervalMs = 16;
    private const int ReconnectDelayMs = 500;

    /// <summary>
    /// How long the game process must run without its map before the wait is
    /// reported as a setup problem. The grace period avoids reporting the
    /// normal wait for a session to load.
    /// </summary>
    internal static TimeSpan SetupHintGracePeriod { get; } = TimeSpan.FromSeconds(30);

    private readonly ILoggerAdapter<Ams2TelemetryApi> _logger;
    private readonly IGameProcessDetector _processDetector;
    private readonly TimeProvider _timeProvider;

    private volatile bool _isRunning;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;

    private Ams2SharedMemoryReader? _reader;

    private bool _wasActive;
    private bool _unsupportedVersionReported;
    private bool _setupHintReported;
    /// <summary>
    /// Set on the first map-absent check while the game is running; the grace period is measured
    /// from this point.
    /// </summary>
    private DateTimeOffset? _gameRunningWithoutMapSince;

    // Competitor state lives here rather than in the mapper so it persists
    // between snapshots; it is reset together with the reader.
    private readonly CompetitorTracker _competitorTracker = new();

    public Ams2TelemetryApi(
        ILoggerAdapter<Ams2TelemetryApi> logger,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        IGameProcessDetector processDetector,
        TimeProvider? timeProvider = null)
        : base(telemetryQueue)
    {
        _logger = logger;
        _processDetector = processDetector;
        _timeProvider = timeProvider ?? TimeProvider.System;
        Id = "ams2";
    }

    public event Action<TelemetryConnectionState, string?>? ConnectionStatusChanged;

    /// <summary>True while <see cref="StartListing"/> has not been stopped; the poll task itself retries until a reader connects.</summary>
    internal bool IsListening => _isRunning;

    public override string GetDisplayName() => "Automobilista 2";

    public override Task InitializeAsync() => Task.CompletedTask;

    public override Task StartListing()
    {
        _isRunning = true;
        _cts = new CancellationTokenSource();
        var cancellationToken = _cts.Token;

        _listenTask = Task.Run(async () =>
        {
            while (_isRunning)
            {
                try
                {
                    if (_reader == null)
                    {
                        _reader = new Ams2SharedMemoryReader();
                        if (!_reader.TryConnect())
                        {
                            _reader.Dispose();
                            _reader = null;
                            ReportMapAbsent();
                            await Task.Delay(ReconnectDelayMs, cancellationToken);
                            continue;
                        }
                        _logger.LogInformation("Connected to Automobilista 2 telemetry.");
                    }

                    var outcome = _reader.ReadSnapshot(out var snapshot);
                    // NoSnapshot while still connected is handled by HandleNoSnapshot; once the
                    // connection is lost, the idle frame and map-absent reporting take over, and
                    // the reader object is kept.
                    if (outcome == Ams2ReadOutcome.NoSnapshot && !_reader.IsConnected)
                    {
                        // The game closed and removed its map while our handle
                        // was open: fall through to the map-absent wait.
                        HandleIdle();
                        ReportMapAbsent();
                    }
                    else
                    {
                        ProcessReadOutcome(outcome, snapshot);
                    }
                    await Task.Delay(PollIntervalMs, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Error reading Automobilista 2 telemetry: {ex.Message}");
                    ResetReader();
                    try
                    {
                        await Task.Delay(ReconnectDelayMs, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Always returns null data: live data flows through the continuous push
    /// path (<see cref="TelemetryApiBase.TelemetryQueue"/>) instead.
    /// </summary>
    public override Task<TelemetryData> ReadTelemetryDataAsync()
    {
        return Task.FromResult(TelemetryData.NullData());
    }

    /// <summary>
    /// Internal entry point exercised by tests and the live read loop: route a
    /// snapshot to the mapper and the other outcomes to the unsupported-version
    /// and missing-snapshot handling.
    /// </summary>
    internal void ProcessReadOutcome(Ams2ReadOutcome outcome, in Ams2SharedMemory snapshot)
    {
        switch (outcome)
        {
            case Ams2ReadOutcome.Snapshot:
                EmitSnapshot(snapshot);
                break;
            case Ams2ReadOutcome.UnsupportedVersion:
                HandleUnsupportedVersion();
                break;
            case Ams2ReadOutcome.NoSnapshot:
                HandleNoSnapshot();
                break;
        }
    }

    /// <summary>
    /// Called when no Automobilista 2 map is present (the expected state until
    /// a session loads, or after the game has closed). If the game is not
    /// running, any reported condition is cleared. If the game has been running
    /// without its map for the grace period, the settings status line reports
    /// it once.
    /// </summary>
    internal void ReportMapAbsent()
    {
        // Checked first so that closing the game clears a shown warning at once and restarts the
        // grace period next time.
        if (!_processDetector.IsRunning("ams2"))
        {
            _gameRunningWithoutMapSince = null;
            ClearReportedCondition();
            return;
        }

        var now = _timeProvider.GetUtcNow();
        // Example: the game starts at t = 0, so the hint fires on the first check at or after t =
        // 30 s and then stays quiet until cleared.
        var runningSince = _gameRunningWithoutMapSince ??= now;

        if (_setupHintReported || now - runningSince < SetupHintGracePeriod)
        {
            return;
        }

        _setupHintReported = true;
        // Only one condition is shown at a time; the setup hint replaces an unsupported-version
        // message.
        _unsupportedVersionReported = false;
        _logger.LogWarning("Automobilista 2 is running without its shared memory map.");
        ConnectionStatusChanged?.Invoke(TelemetryConnectionState.Polling, string.Format(
            CultureInfo.CurrentCulture, SettingsStrings.Telemetry_Status_Ams2SharedMemoryOffFormat, GetDisplayName()));
    }

    private void EmitSnapshot(in Ams2SharedMemory snapshot)
    {
        // A supported release resolved: clear any prior warning so the next
        // unsupported/absent condition is reported afresh.
        _unsupportedVersionReported = false;
        _setupHintReported = false;
        // A later map loss starts a fresh 30 s grace period.
        _gameRunningWithoutMapSince = null;
        _wasActive = true;

        // A fresh object per snapshot, unlike the pooled objects in the Assetto Corsa Evo
        // provider.
        var data = new TelemetryData { SimId = Id };
        Ams2TelemetryMapper.Map(snapshot, data, _competitorTracker);
        TelemetryQueue.AddOrUpdate(data);
    }

    private void HandleUnsupportedVersion()
    {
        if (!_unsupportedVersionReported)
        {
            _unsupportedVersionReported = true;
            _logger.LogWarning("Automobilista 2 shared memory version is not supported.");

            // Surfaced once per detection through the existing status-line path:
            // reporting the state every poll would flood the subscriber.
            ConnectionStatusChanged?.Invoke(TelemetryConnectionState.Error, string.Format(
                CultureInfo.CurrentCulture,
                SettingsStrings.Telemetry_Status_Ams2UnsupportedVersionFormat,
                GetDisplayName()));
        }

        // An unsupported layout is treated like no data: consumers get the idle null frame.
        HandleIdle();
    }

    private void HandleNoSnapshot()
    {
        _gameRunningWithoutMapSince = null;
        ClearReportedCondition();
        HandleIdle();
    }

    private void ClearReportedCondition()
    {
        // Raises the waiting status only when a warning was shown, so it is not raised on every
        // poll.
        if (!_unsupportedVersionReported && !_setupHintReported)
        {
            return;
        }

        _unsupportedVersionReported = false;
        _setupHintReported = false;
        ConnectionStatusChanged?.Invoke(TelemetryConnectionState.Polling, string.Format(
            CultureInfo.CurrentCulture, SettingsStrings.Telemetry_Status_WaitingFormat, GetDisplayName()));
    }

    private void HandleIdle()
    {
        if (!_wasActive)
        {
            return;
        }

        _wasActive = false;

        // A null snapshot keyed to this source makes consumers idle instead of
        // keeping the last values frozen on screen.
        var nullData = new TelemetryData { IsNull = true, SimId = Id };
        TelemetryQueue.AddOrUpdate(nullData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _isRunning = false;
            _cts?.Cancel();
            bool stopped;
            try
            {
                stopped = _listenTask == null
                    || _listenTask.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                stopped = true;
            }
            if (stopped)
            {
                _reader?.Dispose();
                _reader = null;
                _cts?.Dispose();
                _cts = null;
            }

            var nullData = new TelemetryData { IsNull = true, SimId = Id };
            TelemetryQueue.AddOrUpdate(nullData);
            _logger.LogInformation($"{GetType().Name} disposed.");
        }
        base.Dispose(disposing);
    }

    private void ResetReader()
    {
        _reader?.Dispose();
        _reader = null;
        _wasActive = false;
        _unsupportedVersionReported = false;
        // Competitor state from the old map must not carry over into the reconnected one.
        _competitorTracker.Reset();
    }
}
