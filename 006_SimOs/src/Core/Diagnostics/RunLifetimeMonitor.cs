using SimOs.Core.Logging;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// What the previous run left behind: its run-marker, when that last heartbeat landed, and the
/// process crash events Windows recorded after it.
/// </summary>
public sealed record PreviousRunReport(
    DateTimeOffset StartedAt,
    DateTimeOffset LastHeartbeat,
    int ProcessId,
    IReadOnlyList<CrashEventRecord> WindowsEvents
)
{
    /// <summary>One line: the previous run left no exit line, so this is the only record of the
    /// latest state anything outside saw it in. Seconds are spelled out because the difference
    /// between a heartbeat ten seconds old and one ninety seconds old is the diagnosis.</summary>
    public string Describe() => FormattableString.Invariant(
        $"Previous run ended without an exit; last heartbeat {LastHeartbeat.ToLocalTime():yyyy-MM-dd HH:mm:ss}, pid {ProcessId}");
}

/// <summary>
/// Ties what the log cannot say to the run that owns it: a heartbeat file that outlives a crash or
/// a power cut, the exit handlers every clean shutdown already runs, desktop lock/unlock from
/// SystemEvents, suspend/resume, and the Windows Application event log's process crash records.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class RunLifetimeMonitor : IDisposable
{
    /// <summary>How often the marker is rewritten while the run is alive.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

    private readonly ILoggerAdapter<RunLifetimeMonitor> _logger;
    private readonly ExitReasonRecorder _exitReasons;
    private readonly ApplicationLogWriter? _logWriter;
    private readonly RunMarkerFile _marker;
    private readonly ICrashEventLogReader _crashEvents;
    private readonly TimeProvider _timeProvider;
    private readonly int _processId;
    private readonly string _processFileName;
    private readonly Lock _gate = new();

    private ISystemPowerEventSource? _powerEvents;
    private ITimer? _heartbeat;
    private bool _started;
    private bool _exitRecorded;

    public RunLifetimeMonitor(
        ILoggerAdapter<RunLifetimeMonitor> logger,
        ExitReasonRecorder exitReasons,
        ApplicationLogWriter? logWriter = null,
        RunMarkerFile? marker = null,
        ISystemPowerEventSource? powerEvents = null,
        ICrashEventLogReader? crashEvents = null,
        TimeProvider? timeProvider = null,
        int? processId = null,
        string? processFileName = null
    )
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(exitReasons);

        _logger = logger;
        _exitReasons = exitReasons;
        _logWriter = logWriter;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _marker = marker ?? new RunMarkerFile(
            ResolveMarkerPath(logWriter),
            _timeProvider
        );
        _powerEvents = powerEvents;
        _crashEvents = crashEvents ?? new WindowsCrashEventLogReader();
        // Process id and file name are injectable so the marker and crash filter can be driven
        // without the real process.
        _processId = processId ?? Environment.ProcessId;
        _processFileName = processFileName ?? ResolveProcessFileName();
    }

    /// <summary>The previous run's leftovers — null on a clean first run or after a verified exit.</summary>
    public PreviousRunReport? PreviousRun { get; private set; }

    /// <summary>
    /// Reads any stale marker before this run rewrites it, writes this run's marker, and starts
    /// following heartbeat time, exit handlers, Windows power/session events, and crash records.
    /// </summary>
    public void Start()
    {
        using (_gate.EnterScope())
        {
            // A second Start returns early, so the stale marker is read and this run's marker
            // written only once.
            if (_started) return;
            _started = true;
        }

        // The previous marker must be read before Write below overwrites it, or the previous run's
        // heartbeat is lost.
        ReportPreviousRun();

        _marker.Write(_processId);
        // The first refresh lands one interval after start; until then the marker holds only the
        // Write time, so a crash within the first minute shows a heartbeat equal to the start.
        _heartbeat = _timeProvider.CreateTimer(
            _ => _marker.Refresh(),
            null,
            HeartbeatInterval,
            HeartbeatInterval
        );

        // The power source is created only on Start, so a monitor that never starts subscribes to
        // no system events.
        _powerEvents ??= new SystemEventsPowerSource();
        _powerEvents.Occurred += OnSystemPowerEvent;
    }

    /// <summary>
    /// Called from the application's <c>Exit</c> handler, which .NET runs for every clean shutdown
    /// — a requested one included, so the reason distinguishes them. Never called when the process
    /// dies, which is exactly why the file must end with this line or a leftover marker.
    /// </summary>
    public void RecordExit(int exitCode)
    {
        using (_gate.EnterScope())
        {
            // A second call is ignored so the exit line is written and the marker deleted once
            // even if several exit paths report.
            if (_exitRecorded) return;
            _exitRecorded = true;
        }

        StopFollowing();

        var line = _exitReasons.Describe(exitCode);
        // An exit with no recorded reason is logged as a warning, since it was not a shutdown the
        // app asked for.
        if (_exitReasons.Reason.HasValue)
        {
            _logger.LogInformation(line);
        }
        else
        {
            _logger.LogWarning(line);
        }

        // The log is flushed before the marker is deleted; if the process dies in between, the
        // leftover marker still reports the run.
        _logWriter?.Flush();
        _marker.Delete();
    }

    public void Dispose() => StopFollowing();

    /// <summary>
    /// The marker lives in the same directory the per-run logs use, so one copy-paste covers
    /// everything a run left behind.
    /// </summary>
    private static string ResolveMarkerPath(ApplicationLogWriter? logWriter)
    {
        var directory = logWriter?.LogFileLocation is { Length: > 0 } location
            ? Path.GetDirectoryName(location)
            : null;

        return Path.Combine(
            directory is { Length: > 0 } ? directory : ApplicationLogWriter.DefaultLogDirectory,
            "running.marker"
        );
    }

    /// <summary>
    /// The bare file name of the process, which is what the crash records are filtered by.
    /// </summary>
    private static string ResolveProcessFileName()
    {
        var processPath = Environment.ProcessPath;

        return string.IsNullOrEmpty(processPath)
            ? "LandeTor.exe"
            : Path.GetFileName(processPath);
    }

    private static string Describe(SystemPowerEvent powerEvent) => powerEvent switch
    {
        SystemPowerEvent.Suspend => "Windows power event: the machine is suspending",
        SystemPowerEvent.Resume => "Windows power event: the machine resumed",
        SystemPowerEvent.SessionLock => "Windows session event: the desktop was locked",
        _ => "Windows session event: the desktop was unlocked"
    };

    private void ReportPreviousRun()
    {
        var state = _marker.TryRead();
        if (state is null) return;

        // Crash records are searched from the last heartbeat, so a crash up to one interval after
        // it is still included.
        var crashEvents = ReadCrashEvents(state.LastHeartbeat);

        PreviousRun = new PreviousRunReport(
            state.StartedAt,
            state.LastHeartbeat,
            state.ProcessId,
            crashEvents
        );

        _logger.LogWarning(PreviousRun.Describe());
        foreach (var record in crashEvents)
        {
            _logger.LogWarning(FormattableString.Invariant($"Previous run: {record.Describe()}"));
        }

        // The stale marker is removed once reported, so the same previous run is not reported
        // again by a later start.
        _marker.Delete();
    }

    /// <summary>
    /// The Windows Application log's process crash records since the last heartbeat; a log that
    /// cannot be read is noted and yields none.
    /// </summary>
    private IReadOnlyList<CrashEventRecord> ReadCrashEvents(DateTimeOffset since)
    {
        try
        {
            return _crashEvents.ReadSince(since, _processFileName);
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            _logger.LogWarning(FormattableString.Invariant(
                $"Previous run: the Windows Application log could not be read: {exception.Message}"
            ));
            return [];
        }
    }

    private void OnSystemPowerEvent(SystemPowerEvent powerEvent)
    {
        _logger.LogInformation(Describe(powerEvent));
        // Flushed at once because a suspend can be followed by a power loss that would drop
        // buffered lines.
        _logWriter?.Flush();
    }

    private void StopFollowing()
    {
        ITimer? heartbeat;
        ISystemPowerEventSource? powerEvents;
        // Fields are cleared under the lock and disposed outside it, so concurrent Dispose and
        // RecordExit dispose each one only once.
        using (_gate.EnterScope())
        {
            heartbeat = _heartbeat;
            _heartbeat = null;
            powerEvents = _powerEvents;
            _powerEvents = null;
        }

        heartbeat?.Dispose();

        if (powerEvents is not null)
        {
            powerEvents.Occurred -= OnSystemPowerEvent;
            powerEvents.Dispose();
        }
    }
}
