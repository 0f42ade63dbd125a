using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Logging;
using SimOs.Core.GameTelemetry.AcEvo;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Telemetry provider for Assetto Corsa EVO via the three-page shared memory
/// data set (physics / graphics / static).
///
/// The game creates the mappings lazily, so the read loop keeps retrying
/// until a reader connects.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameTelemetryApi), Key = "acevo")]
public class AcEvoTelemetryApi : TelemetryApiBase
{
    /// <summary>
    /// About one poll per 60 Hz frame; the sleep runs after every iteration, including ones that
    /// read nothing.
    /// </summary>
    private const int PollIntervalMs = 16;
    /// <summary>
    /// Used both while waiting for the mappings to appear and after a read failure, so a failing
    /// reader is retried at most twice a second.
    /// </summary>
    private const int ReconnectDelayMs = 500;

    // AC_STATUS values: the game keeps the physics data live even while the
    // session is off, so the reader exposes the session state and only live
    // frames are surfaced as telemetry.
    private const int StatusOff = 0;
    private const int StatusReplay = 1;
    private const int StatusLive = 2;

    private readonly ILoggerAdapter<AcEvoTelemetryApi> _logger;
    private readonly TelemetryProcessor _processor = new();

    private volatile bool _isRunning;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;

    private AcEvoSharedMemoryReader? _reader;

    /// <summary>
    /// Set by any live or paused emission; lets HandleGameClosed push a single null frame per
    /// session instead of one every tick while the game sits at Off.
    /// </summary>
    private bool _wasActive;
    // Last data surfaced while a session was live, re-emitted with IsPaused
    // while the game is on Pause. Every other emission rebuilds the object
    // from the processor pool (IsPaused defaults to false there).
    private TelemetryData? _lastLiveData;
    private TelemetryDrivingState _lastLiveDrivingState = TelemetryDrivingState.Driving;
    /// <summary>
    /// Starts at StatusOff, so a first frame already at Off logs nothing, and any other first
    /// status is logged once.
    /// </summary>
    private int _prevStatus;
    /// <summary>
    /// Limits the layout warning to once per session; HandleGameClosed clears it so a later session
    /// can warn again.
    /// </summary>
    private bool _implausibleFrameWarned;

    public AcEvoTelemetryApi(
        ILoggerAdapter<AcEvoTelemetryApi> logger,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue)
        : base(telemetryQueue)
    {
        _logger = logger;
        Id = "acevo";
    }

    /// <summary>True while <see cref="StartListing"/> has not been stopped; the poll task itself retries until a reader connects.</summary>
    internal bool IsListening => _isRunning;

    public override string GetDisplayName() => "Assetto Corsa Evo";

    public override Task InitializeAsync() => Task.CompletedTask;

    public override Task StartListing()
    {
        _isRunning = true;
        _cts = new CancellationTokenSource();
        var cancellationToken = _cts.Token;

        _listenTask = Task.Run(async () =>
        {
            // Stopped both by the flag and by the token; the token also cuts short a pending delay
            // so Dispose does not wait out a 500 ms sleep.
            while (_isRunning)
            {
                try
                {
                    if (_reader == null)
                    {
                        // A reader that fails to connect is disposed at once, so every retry opens
                        // the mappings from scratch.
                        _reader = new AcEvoSharedMemoryReader();
                        if (!_reader.TryConnect())
                        {
                            _reader.Dispose();
                            _reader = null;
                            await Task.Delay(ReconnectDelayMs, cancellationToken);
                            continue;
                        }
                        _logger.LogInformation("Connected to Assetto Corsa Evo telemetry.");
                    }

                    // isNewFrame is passed through rather than filtered here, because ProcessFrame
                    // must see status changes even when the physics page has stopped advancing.
                    if (_reader.TryRead(out var physics, out var graphics, out var staticData, out var isNewFrame))
                    {
                        ProcessFrame(physics, graphics, staticData, isNewFrame);
                    }

                    await Task.Delay(PollIntervalMs, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Error reading Assetto Corsa Evo telemetry: {ex.Message}");
                    // Drops the reader and all per-session state so the next iteration reconnects
                    // and starts again from the Off status.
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
    /// Internal entry point exercised by tests and the live read loop:
    /// route the Off session state to the idle path, the Live session state
    /// to the telemetry mapper (only when the physics page has advanced since
    /// the last read), and every other state to the paused path.
    /// </summary>
    internal void ProcessFrame(AcEvoPhysics physics, AcEvoGraphics graphics, AcEvoStatic staticData, bool isNewFrame)
    {
        try
        {
            // Logged only on change, because this runs about 60 times a second.
            if (graphics.status != _prevStatus)
            {
                _logger.LogInformation($"AC Evo status changed to {DescribeStatus(graphics.status)}.");
                _prevStatus = graphics.status;
            }

            // React to status transitions every tick, not just on new
            // frames: on the pause transition the physics data stops advancing
            // and a new-frame-only read would never notice the game paused.
            switch (graphics.status)
            {
                case StatusOff:
                    HandleGameClosed();
                    break;
                case StatusLive:
                    // A live status whose physics page has not moved emits nothing; the queue
                    // keeps the previous frame.
                    if (isNewFrame)
                    {
                        EmitLiveFrame(physics, graphics, staticData);
                    }
                    break;
                // Replay, Pause (3) and any unknown status all take the paused path.
                default:
                    EmitPausedFrame(graphics.status);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to process Assetto Corsa Evo telemetry: {ex.Message}");
        }
    }

    private void EmitLiveFrame(AcEvoPhysics physics, AcEvoGraphics graphics, AcEvoStatic staticData)
    {
        _wasActive = true;

        // The rented object is kept in _lastLiveData and reused by the paused path, so a pause
        // edits the last live frame in place.
        var data = _processor.Rent();
        AcEvoTelemetryMapper.Map(physics, graphics, staticData, data);
        data.DrivingState = physics.isAIControlled != 0
            ? TelemetryDrivingState.NotDriving
            : TelemetryDrivingState.Driving;
        _lastLiveDrivingState = data.DrivingState;

        // Bounds: speed 0 to 500 and rpm 0 to 30,000; NaN or infinity in either also counts.
        if (!_implausibleFrameWarned && IsImplausible(data))
        {
            _implausibleFrameWarned = true;
            _logger.LogWarning(
                "AC Evo frame looks implausible (Speed={0}, Rpm={1}). The struct layout may be miscalibrated.",
                data.Speed, data.Rpm);
        }

        _processor.Process(data);
        // Kept so a pause can re-emit the last real values instead of an empty frame.
        _lastLiveData = data;
        TelemetryQueue.AddOrUpdate(data);
    }

    private static bool IsImplausible(TelemetryData data) =>
        float.IsNaN(data.Speed)
        || float.IsInfinity(data.Speed)
        || data.Speed is < 0f or > 500f
        || float.IsNaN(data.Rpm)
        || float.IsInfinity(data.Rpm)
        || data.Rpm is < 0f or > 30_000f;

    private void HandleGameClosed()
    {
        if (!_wasActive)
        {
            return;
        }

        _wasActive = false;
        // Without this, the first pause of the next session would resurface a frame from this one.
        _lastLiveData = null;
        _lastLiveDrivingState = TelemetryDrivingState.Driving;
        _implausibleFrameWarned = false;

        var nullData = new TelemetryData { IsNull = true, SimId = Id };
        TelemetryQueue.AddOrUpdate(nullData);
    }

    /// <summary>
    /// Surface the game as mid-session but paused: the last live frame (or a
    /// fresh one in Replay) with <see cref="TelemetryData.IsPaused"/> set, so
    /// dashboards and handlers can tell a pause from a frozen feed.
    /// </summary>
    private void EmitPausedFrame(int status)
    {
        _wasActive = true;

        // With no live frame yet (for example, a replay entered straight away), a fresh pooled
        // object is marked non-null and tagged with this source.
        var data = _lastLiveData ?? _processor.Rent();
        if (_lastLiveData == null)
        {
            data.SimId = Id;
            data.IsNull = false;
        }

        data.IsPaused = true;
        // A replay reads as automatic control; otherwise keep the last live
        // driving state.
        data.DrivingState = status == StatusReplay
            ? TelemetryDrivingState.NotDriving
            : _lastLiveDrivingState;

        TelemetryQueue.AddOrUpdate(data);
    }

    private static string DescribeStatus(int status) => status switch
    {
        StatusOff => "Off",
        StatusReplay => "Replay",
        StatusLive => "Live",
        3 => "Pause",
        _ => $"Unknown({status})"
    };

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _isRunning = false;
            _cts?.Cancel();
            // The reader and token source are only released once the loop has stopped; disposing
            // them under a task still running could make its next read fail.
            bool stopped;
            try
            {
                stopped = _listenTask == null
                    || _listenTask.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // The loop catches cancellation itself, so a faulted wait still means the task has
                // ended.
                stopped = true;
            }
            if (stopped)
            {
                _reader?.Dispose();
                _reader = null;
                _cts?.Dispose();
                _cts = null;
            }

            // Sent even if the loop did not stop in time, so consumers go idle after disposal.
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
        _lastLiveData = null;
        _prevStatus = StatusOff;
        _processor.Reset();
    }
}
