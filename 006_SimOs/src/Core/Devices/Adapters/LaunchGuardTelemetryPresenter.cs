/*
 * Drives a device's Launch Guard: each evaluation reads the device and telemetry into a
 * LaunchGuardInput and asks LaunchGuardStateMachine what to do. It then switches the clutch to
 * Button mode at runtime, restores the remembered mode, or drops the engagement without sending a
 * command. Dispatcher frames go into a single latest-wins slot that one drain loop empties, and
 * every evaluation runs under _applyLock, so engagement fields are changed by one evaluation at a
 * time. A timed force window lets callers hold Button mode, and a generation counter makes stale
 * timers and callers back off. Teardown and force expiry rerun evaluations with null telemetry
 * until the engagement clears, trying up to three times.
 */
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Adapters;

internal sealed class LaunchGuardTelemetryPresenter : IGameTelemetryPresenter, ILaunchGuardLifecyclePresenter
{
    /// <summary>
    /// Set after the device state and snapshot are refreshed but before the action is chosen, so it
    /// holds the speed of the last input that got past the enabled check, even when the chosen
    /// action was then throttled.
    /// </summary>
    internal double LastEvaluatedSpeedKmh { get; private set; }

    /// <summary>
    /// Shared by the teardown loop and the forced-mode restore loop: one immediate attempt plus two
    /// retries, each retry first waiting out _retryNotBefore.
    /// </summary>
    private const int TeardownRestoreAttemptLimit = 3;

    /// <summary>
    /// An engagement must be this old before settleComplete is passed as true to the state machine.
    /// </summary>
    private static readonly TimeSpan SettleDuration = TimeSpan.FromSeconds(2);
    /// <summary>
    /// After a failed clutch command, engage and restore actions are skipped for this long.
    /// </summary>
    private static readonly TimeSpan CommandRetryDelay = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Consecutive command failures log at most one warning per interval.
    /// </summary>
    private static readonly TimeSpan CommandFailureWarningInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Back-off after a failed effective-state snapshot refresh.
    /// </summary>
    private static readonly TimeSpan SnapshotRefreshRetryDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// A successful snapshot counts as fresh for this long before ShouldRefreshEffectiveState asks
    /// for another.
    /// </summary>
    private static readonly TimeSpan EffectiveStateRefreshInterval = TimeSpan.FromSeconds(2);

    private readonly ILaunchGuardDevice _device;
    private readonly ILoggerAdapter _logger;
    /// <summary>
    /// Optional; without it no frames are subscribed and evaluations come only from
    /// ProcessTelemetryAsync, the force methods and teardown.
    /// </summary>
    private readonly TelemetryDispatcher? _dispatcher;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Used only by WaitForRetryAsync; the default delays through _timeProvider, so a substituted
    /// time provider controls retry waits as well.
    /// </summary>
    private readonly Func<TimeSpan, Task> _delay;
    private readonly Func<Task>? _beforeQueuedInputProcessing;
    private readonly Func<Task>? _afterShutdownInputProcessing;
    /// <summary>
    /// Held for the whole of ProcessInputAsync, including its device commands, so engage, restore
    /// and snapshot bookkeeping never interleave.
    /// </summary>
    private readonly SemaphoreSlim _applyLock = new(1, 1);
    /// <summary>
    /// Guards _pendingInput and _draining together, so a frame cannot be left in the slot with no
    /// drain loop running.
    /// </summary>
    private readonly object _pendingGate = new();
    /// <summary>
    /// Guards _forcedUntil, _forceGeneration, _forceReleaseRequested and _forceTimer.
    /// </summary>
    private readonly object _forceGate = new();
    /// <summary>
    /// Set by DisablePresenter so Dispose can postpone disposing _applyLock until the teardown has
    /// finished using it.
    /// </summary>
    private volatile Task? _teardown;
    private volatile Task? _forceExpiryTask;
    private ITimer? _forceTimer;
    private DateTimeOffset _forcedUntil;
    /// <summary>
    /// Bumped by BeginForce, EndForce and Dispose; a timer callback or ForceButtonModeAsync whose
    /// captured value differs knows its force window has been replaced or ended.
    /// </summary>
    private long _forceGeneration;
    /// <summary>
    /// Makes ResolveForce return Release, ahead of any Hold, until ClearEngagement resets it.
    /// </summary>
    private bool _forceReleaseRequested;
    /// <summary>
    /// True when the current engagement was made while the input carried Hold; it decides whether
    /// expiry or a stop has anything to restore.
    /// </summary>
    private volatile bool _engagedByForce;

    internal LaunchGuardTelemetryPresenter(
        ILaunchGuardDevice device,
        ILoggerAdapter logger,
        TelemetryDispatcher? dispatcher = null,
        TimeProvider? timeProvider = null,
        Func<TimeSpan, Task>? delay = null,
        Func<Task>? beforeQueuedInputProcessing = null,
        Func<Task>? afterShutdownInputProcessing = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dispatcher = dispatcher;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _delay = delay ?? (duration => Task.Delay(duration, _timeProvider));
        _beforeQueuedInputProcessing = beforeQueuedInputProcessing;
        _afterShutdownInputProcessing = afterShutdownInputProcessing;
    }

    /// <summary>
    /// Exposes the expiry task last started by the force timer, or a completed task when none has
    /// run, so callers can await the restore it triggers.
    /// </summary>
    internal Task ForceExpiryTask => _forceExpiryTask ?? Task.CompletedTask;
    /// <summary>
    /// Holds only the newest frame; a frame that arrives before the drain loop takes the previous
    /// one overwrites it.
    /// </summary>
    private LaunchGuardInput? _pendingInput;
    /// <summary>
    /// A background snapshot refresh started by SyncEffectiveStateAsync;
    /// TakeEffectiveStateRefreshAsync consumes it once and clears the slot.
    /// </summary>
    private Task<bool>? _pendingEffectiveStateRefresh;
    private DateTimeOffset _engagedAt;
    private DateTimeOffset _retryNotBefore;
    private DateTimeOffset _snapshotRefreshNotBefore;
    private DateTimeOffset _commandFailureWarningNotBefore;
    private DateTimeOffset _effectiveStateRefreshedAt;
    /// <summary>
    /// The clutch mode reported just before engaging; RestoreAsync sends it back, and
    /// ClearEngagement drops it.
    /// </summary>
    private ClutchMode? _rememberedMode;
    private bool _engaged;
    private bool _draining;
    /// <summary>
    /// Gates ProcessInputAsync unless allowWhenDisabled is passed, and ends the drain loop.
    /// </summary>
    private bool _shouldProcess;
    /// <summary>
    /// Keeps the SimHub stand-down message to one log per stretch of SimHub LED ownership; an input
    /// without SimHub ownership clears it.
    /// </summary>
    private bool _simHubSuppressionLogged;
    private volatile bool _shutDown;

    /// <summary>
    /// Returns true only when this call's force window is still current and an engagement exists
    /// after one evaluation. It returns false when shut down or disabled, when a later force or
    /// stop replaced this one, or when nothing was engaged.
    /// </summary>
    public async Task<bool> ForceButtonModeAsync(TimeSpan duration)
    {
        if (_shutDown || !_shouldProcess)
        {
            return false;
        }

        // Opens the force window before evaluating, so RefreshDeviceState resolves Hold and the
        // state machine can engage without a game running.
        var generation = BeginForce(duration);
        await ProcessInputAsync(CreateInput(null)).ConfigureAwait(false);

        var deadlinePassedBeforeEngage = false;
        bool superseded;
        lock (_forceGate)
        {
            // A mismatch with _forcedUntil cleared means EndForce ran (timer expiry or a stop)
            // rather than a newer BeginForce, which always sets a deadline. If the window is
            // shorter than the wait for _applyLock, ExpireForceAsync can find nothing engaged yet
            // and skip its restore, so this path requests release and restores instead.
            superseded = generation != _forceGeneration;
            deadlinePassedBeforeEngage = superseded && _forcedUntil == default;
            if (deadlinePassedBeforeEngage && _engagedByForce)
            {
                _forceReleaseRequested = true;
            }
        }

        if (deadlinePassedBeforeEngage)
        {
            await RestoreForcedModeAsync().ConfigureAwait(false);
        }

        if (superseded)
        {
            return false;
        }

        // Nothing engaged, e.g. the command failed or was throttled: end this window now so its
        // timer does not fire later. EndForce ignores the call if a newer force already exists.
        if (!_engaged)
        {
            EndForce(generation, releaseRequested: false);
            return false;
        }

        // The generation is checked again under the lock so a deadline from a replaced force
        // window is not published to the device.
        lock (_forceGate)
        {
            if (generation != _forceGeneration)
            {
                return false;
            }

            _device.LaunchGuardForcedUntilUtc = _forcedUntil;
        }

        return true;
    }

    public async Task StopForceAsync()
    {
        // Ends whatever window is current (no generation check); release is requested only when
        // the engagement came from a force, and the restore loop below runs only while
        // _engagedByForce holds.
        EndForce(generation: null, releaseRequested: true);
        await RestoreForcedModeAsync().ConfigureAwait(false);
    }

    public void DisablePresenter()
    {
        // Runs the teardown without blocking the caller; the continuation logs only a faulted
        // task, because the flags exclude both successful and cancelled completion.
        var teardown = Task.Run(DisablePresenterAsync);
        _teardown = teardown;
        _ = teardown.ContinueWith(
            task => _logger.LogError(
                "Launch Guard teardown restore failed for device {DeviceId}: {Message}",
                _device.Id,
                task.Exception?.GetBaseException().Message),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public async Task DisablePresenterAsync()
    {
        if (_shutDown)
        {
            return;
        }

        // Processing stops and the subscription is dropped before the slot is cleared, so the
        // drain loop ends and no new frame refills the slot.
        _shouldProcess = false;
        if (_dispatcher is not null)
        {
            _dispatcher.FrameEmitted -= OnTelemetryFrame;
        }

        lock (_pendingGate)
        {
            _pendingInput = null;
        }

        // Ends any force without requesting release, so the shutdown input carries Force None and
        // only the engaged state and device readings decide the action.
        EndForce(generation: null, releaseRequested: false);

        // Built once and reused; RefreshDeviceState re-reads the device on each attempt, so every
        // attempt sees current state.
        var shutdownInput = CreateInput(telemetryData: null);
        for (var attempt = 0; attempt < TeardownRestoreAttemptLimit; attempt++)
        {
            if (attempt > 0)
            {
                await WaitForRetryAsync().ConfigureAwait(false);
            }

            // The first attempt clears failure throttles left by earlier commands so it is not
            // skipped; allowWhenDisabled is needed because _shouldProcess is already false. If the
            // restore fails every time, three attempts run about 100 ms apart and the error below
            // is logged.
            await ProcessInputAsync(shutdownInput, attempt == 0, allowWhenDisabled: true).ConfigureAwait(false);
            if (!_engaged)
            {
                break;
            }
        }

        if (_afterShutdownInputProcessing is not null)
        {
            await _afterShutdownInputProcessing().ConfigureAwait(false);
        }

        if (_engaged)
        {
            _logger.LogError("Launch Guard could not restore the remembered clutch mode during teardown for device {DeviceId}", _device.Id);
        }
    }

    public void Shutdown()
    {
        // Set first so ForceButtonModeAsync and EnablePresenter refuse from now on; unlike
        // DisablePresenterAsync this sends no restore command.
        _shutDown = true;
        _shouldProcess = false;
        EndForce(generation: null, releaseRequested: false);
        if (_dispatcher is not null)
        {
            _dispatcher.FrameEmitted -= OnTelemetryFrame;
        }

        lock (_pendingGate)
        {
            _pendingInput = null;
        }
    }

    public void EnablePresenter()
    {
        // Prevents subscribing the frame handler twice and re-enabling after Shutdown.
        if (_shouldProcess || _shutDown)
        {
            return;
        }

        _shouldProcess = true;
        if (_dispatcher is not null)
        {
            _dispatcher.FrameEmitted += OnTelemetryFrame;
        }
    }

    public void Dispose()
    {
        // Bumping the generation makes a timer callback that is already running find its EndForce
        // stale, so it does nothing.
        lock (_forceGate)
        {
            _forceTimer?.Dispose();
            _forceTimer = null;
            _forceGeneration++;
        }

        var teardown = _teardown;
        // A running teardown still needs _applyLock, so disposal is deferred until the teardown
        // completes.
        if (teardown is null || teardown.IsCompleted)
        {
            _applyLock.Dispose();
            return;
        }

        _ = teardown.ContinueWith(
            _ => _applyLock.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    internal Task ProcessTelemetryAsync(TelemetryData? telemetryData)
    {
        // Bypasses the pending slot and the drain loop; it is still serialized with every other
        // evaluation by _applyLock.
        return ProcessInputAsync(CreateInput(telemetryData));
    }

    /// <summary>
    /// Replaces any existing window with a one-shot timer whose state is the new generation. For a
    /// 5 s duration started at time T, _forcedUntil is T+5 s and ResolveForce returns Hold until
    /// then.
    /// </summary>
    private long BeginForce(TimeSpan duration)
    {
        long generation;

        lock (_forceGate)
        {
            _forceTimer?.Dispose();
            _forceReleaseRequested = false;
            _forcedUntil = _timeProvider.GetUtcNow() + duration;
            generation = ++_forceGeneration;
            _forceTimer = _timeProvider.CreateTimer(
                OnForceTimer,
                generation,
                duration,
                Timeout.InfiniteTimeSpan);
        }

        return generation;
    }

    /// <summary>
    /// Returns false and changes nothing when a generation is given and is stale; a null generation
    /// always ends the current window. Release is kept only when the engagement was made by force.
    /// </summary>
    private bool EndForce(long? generation, bool releaseRequested)
    {
        lock (_forceGate)
        {
            if (generation.HasValue && generation.Value != _forceGeneration)
            {
                return false;
            }

            _forceTimer?.Dispose();
            _forceTimer = null;
            _forcedUntil = default;
            _forceReleaseRequested = releaseRequested && _engagedByForce;
            _forceGeneration++;
        }

        _device.LaunchGuardForcedUntilUtc = null;
        return true;
    }

    /// <summary>
    /// Release wins over Hold; a default _forcedUntil means no window is open.
    /// </summary>
    private LaunchGuardForce ResolveForce()
    {
        lock (_forceGate)
        {
            if (_forceReleaseRequested)
            {
                return LaunchGuardForce.Release;
            }

            return _forcedUntil != default && _timeProvider.GetUtcNow() < _forcedUntil
                ? LaunchGuardForce.Hold
                : LaunchGuardForce.None;
        }
    }

    private void OnForceTimer(object? state)
    {
        // Runs on the timer's thread; the task is stored so ForceExpiryTask can await the
        // resulting restore.
        _forceExpiryTask = ExpireForceAsync((long)state!);
    }

    private async Task ExpireForceAsync(long generation)
    {
        try
        {
            // Stops when a newer force or a stop has already replaced this window, or when the
            // engagement did not come from a force and so there is nothing of the force's to undo.
            if (!EndForce(generation, releaseRequested: false) || !_engagedByForce)
            {
                return;
            }

            await RestoreForcedModeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                "Launch Guard could not end the forced button mode for device {DeviceId}: {Message}",
                _device.Id,
                ex.Message);
        }
    }

    private async Task RestoreForcedModeAsync()
    {
        var input = CreateInput(telemetryData: null);
        // The condition is rechecked on every pass, so the loop stops as soon as the engagement
        // clears and makes no attempt at all when nothing was engaged by force.
        for (var attempt = 0; attempt < TeardownRestoreAttemptLimit && _engagedByForce; attempt++)
        {
            if (attempt > 0)
            {
                await WaitForRetryAsync().ConfigureAwait(false);
            }

            await ProcessInputAsync(input, resetRetry: attempt == 0, allowWhenDisabled: true).ConfigureAwait(false);
        }

        if (_engagedByForce)
        {
            _logger.LogError(
                "Launch Guard could not restore the remembered clutch mode after the forced button mode for device {DeviceId}",
                _device.Id);
        }
    }

    private void OnTelemetryFrame(TelemetryData telemetryData, PropertyBag properties, PropertyRegistry registry)
    {
        // Built outside the lock; only the newest frame is kept. If frames A, B and C arrive while
        // A is being processed, C replaces B and is processed next.
        var input = CreateInput(telemetryData);
        lock (_pendingGate)
        {
            _pendingInput = input;
            if (_draining)
            {
                return;
            }

            // Only the caller that finds no drain loop running starts one.
            _draining = true;
        }

        _ = DrainInputsAsync();
    }

    private async Task DrainInputsAsync()
    {
        while (true)
        {
            LaunchGuardInput? input;
            lock (_pendingGate)
            {
                input = _pendingInput;
                _pendingInput = null;
                // _draining is cleared in the same lock as the empty check, so a frame arriving
                // afterwards sees no running loop and starts a new one instead of being stranded.
                if (input is null || !_shouldProcess)
                {
                    _draining = false;
                    return;
                }
            }

            try
            {
                if (_beforeQueuedInputProcessing is not null)
                {
                    await _beforeQueuedInputProcessing().ConfigureAwait(false);
                }

                await ProcessInputAsync(input.Value).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logged per frame so one failure does not end the loop and strand later frames.
                _logger.LogError("Launch Guard telemetry processing failed: {Message}", ex.Message);
            }
        }
    }

    private async Task ProcessInputAsync(
        LaunchGuardInput input,
        bool resetRetry = false,
        bool allowWhenDisabled = false)
    {
        await _applyLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Order matters: device state is re-read after the lock is taken, the snapshot sync
            // may change it again, and only then is the action chosen.
            if (!allowWhenDisabled && !_shouldProcess)
            {
                return;
            }

            if (resetRetry)
            {
                ResetCommandFailures();
            }

            input = RefreshDeviceState(input);
            input = await SyncEffectiveStateAsync(input).ConfigureAwait(false);

            if (!input.SimHubOwnsLeds)
            {
                _simHubSuppressionLogged = false;
            }

            LastEvaluatedSpeedKmh = input.SpeedKmh;
            // With an engagement at T, an evaluation at T+1.5 s passes false and one at T+2 s
            // passes true.
            var settleComplete = _engaged && _timeProvider.GetUtcNow() - _engagedAt >= SettleDuration;
            var action = LaunchGuardStateMachine.Evaluate(input, _engaged, settleComplete);
            // Only actions that send a clutch command wait out the failure back-off; silent
            // disengage and stand-down always run.
            if ((action == LaunchGuardAction.EngageButtonMode
                 || action == LaunchGuardAction.RestoreClutchMode)
                && _timeProvider.GetUtcNow() < _retryNotBefore)
            {
                return;
            }

            switch (action)
            {
                case LaunchGuardAction.EngageButtonMode:
                    await EngageAsync(input).ConfigureAwait(false);
                    break;
                case LaunchGuardAction.RestoreClutchMode:
                    await RestoreAsync(input).ConfigureAwait(false);
                    break;
                case LaunchGuardAction.DisengageSilently:
                    DisengageSilently(input);
                    break;
                case LaunchGuardAction.StandDown:
                    StandDown(input);
                    break;
            }
        }
        finally
        {
            _applyLock.Release();
        }
    }

    private async Task EngageAsync(LaunchGuardInput input)
    {
        // Assumes the reported mode has a value whenever this action is chosen; a null here throws
        // InvalidOperationException. It is captured before the command so it records the mode in
        // use before Button.
        var rememberedMode = input.ReportedClutchMode!.Value;
        var result = await _device.SetClutchModeRuntimeAsync(ClutchMode.Button).ConfigureAwait(false);
        // On failure nothing about the engagement changes; the next engage is held off by the
        // back-off and the warning is throttled.
        if (!result.Success)
        {
            if (RecordCommandFailure())
            {
                _logger.LogWarning(
                    "Launch Guard runtime engage failed for device {DeviceId}: {Message}",
                    _device.Id,
                    result.Message ?? "Unknown error");
            }
            return;
        }

        ResetCommandFailures();
        _rememberedMode = rememberedMode;
        _engagedAt = _timeProvider.GetUtcNow();
        _engaged = true;
        // Records whether the Hold force caused this engagement, which expiry, StopForceAsync and
        // the log message below depend on.
        _engagedByForce = input.Force == LaunchGuardForce.Hold;
        _device.IsLaunchGuardEngaged = true;

        if (_engagedByForce)
        {
            _logger.LogInformation(
                "Launch Guard forced button mode; mapping {PreviousMode} to {ActionMode} with runtime command 0x8B for device {DeviceId}",
                rememberedMode,
                ClutchMode.Button,
                _device.Id);
        }
        else
        {
            _logger.LogInformation(
                "Launch Guard crossed {ThresholdKmh} km/h at {SpeedKmh} km/h; mapping {PreviousMode} to {ActionMode} with runtime command 0x8B for device {DeviceId}",
                input.ThresholdKmh,
                input.SpeedKmh,
                rememberedMode,
                ClutchMode.Button,
                _device.Id);
        }
    }

    private async Task RestoreAsync(LaunchGuardInput input)
    {
        bool refreshed;
        try
        {
            // Uses a pending background refresh if one exists, otherwise refreshes now, so the
            // check below works on a current snapshot.
            refreshed = await TakeEffectiveStateRefreshAsync().ConfigureAwait(false);
            RecordEffectiveStateRefresh(refreshed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Launch Guard could not refresh the clutch snapshot for device {DeviceId}: {Message}",
                _device.Id,
                ex.Message);
            // A snapshot failure drops the engagement without sending any clutch command.
            DisengageSilently(RefreshDeviceState(input));
            return;
        }

        input = RefreshDeviceState(input);
        // The remembered mode is sent only when the refresh succeeded, the device is connected,
        // and both the snapshot and the reported mode show Button; in every other case the
        // engagement is dropped without a command.
        if (!refreshed
            || !input.DeviceConnected
            || !input.EffectiveStateAvailable
            || _device.EffectiveClutchSnapshotMode != ClutchMode.Button
            || input.ReportedClutchMode != ClutchMode.Button)
        {
            DisengageSilently(input);
            return;
        }

        if (_rememberedMode is not { } rememberedMode)
        {
            ClearEngagement();
            return;
        }
        var result = await _device.SetClutchModeRuntimeAsync(rememberedMode).ConfigureAwait(false);
        // A failed restore leaves the engagement in place, so a later evaluation retries after the
        // back-off.
        if (!result.Success)
        {
            if (RecordCommandFailure())
            {
                _logger.LogWarning(
                    "Launch Guard runtime restore failed for device {DeviceId}: {Message}",
                    _device.Id,
                    result.Message ?? "Unknown error");
            }
            return;
        }

        ResetCommandFailures();
        if (input.SimHubOwnsLeds)
        {
            _logger.LogInformation(
                "Launch Guard restored {RestoredMode} with runtime command 0x8B for device {DeviceId} before standing down for SimHub LED ownership",
                rememberedMode,
                _device.Id);
        }
        else if (_engagedByForce)
        {
            _logger.LogInformation(
                "Launch Guard ended the forced button mode; mapping {ActionMode} to {RestoredMode} with runtime command 0x8B for device {DeviceId}",
                ClutchMode.Button,
                rememberedMode,
                _device.Id);
        }
        else
        {
            _logger.LogInformation(
                "Launch Guard released at {SpeedKmh} km/h; mapping {ActionMode} to {RestoredMode} with runtime command 0x8B for device {DeviceId}",
                input.SpeedKmh,
                ClutchMode.Button,
                rememberedMode,
                _device.Id);
        }

        ClearEngagement();
        // Marks the SimHub message as logged so the following StandDown does not log a second
        // time.
        if (input.SimHubOwnsLeds)
        {
            _simHubSuppressionLogged = true;
        }
    }

    /// <summary>
    /// Does nothing when not engaged; otherwise clears the engagement and logs the first applicable
    /// cause: disconnected, then no effective state, then the reported mode.
    /// </summary>
    private void DisengageSilently(LaunchGuardInput input)
    {
        if (!_engaged)
        {
            return;
        }

        ClearEngagement();
        if (!input.DeviceConnected)
        {
            _logger.LogInformation(
                "Launch Guard disengaged for device {DeviceId}; the device is disconnected and no clutch command was sent",
                _device.Id);
        }
        else if (!input.EffectiveStateAvailable)
        {
            _logger.LogInformation(
                "Launch Guard disengaged for device {DeviceId}; effective clutch state is unavailable and no clutch command was sent",
                _device.Id);
        }
        else
        {
            _logger.LogInformation(
                "Launch Guard disengaged for device {DeviceId}; reported clutch mode is {ReportedMode} and no clutch command was sent",
                _device.Id,
                input.ReportedClutchMode);
        }

        if (input.SimHubOwnsLeds)
        {
            _simHubSuppressionLogged = true;
        }
    }

    /// <summary>
    /// Clears any engagement without a command and logs the SimHub case once until ownership ends.
    /// </summary>
    private void StandDown(LaunchGuardInput input)
    {
        if (_engaged)
        {
            ClearEngagement();
        }

        if (input.SimHubOwnsLeds && !_simHubSuppressionLogged)
        {
            _simHubSuppressionLogged = true;
            _logger.LogInformation(
                "Launch Guard stood down for device {DeviceId}; SimHub owns LEDs and no clutch command was sent",
                _device.Id);
        }
    }

    private void ClearEngagement()
    {
        _engaged = false;
        _engagedByForce = false;
        lock (_forceGate)
        {
            // Resetting the release request keeps later inputs from resolving Release once the
            // forced engagement is gone.
            _forceReleaseRequested = false;
        }
        _rememberedMode = null;
        ResetCommandFailures();
        _device.IsLaunchGuardEngaged = false;
    }

    /// <summary>
    /// Every failure moves the retry time 100 ms ahead, but returns true only once per second:
    /// failures at T, T+0.2 s and T+1.1 s warn at T and T+1.1 s.
    /// </summary>
    private bool RecordCommandFailure()
    {
        var now = _timeProvider.GetUtcNow();
        _retryNotBefore = now + CommandRetryDelay;
        if (now < _commandFailureWarningNotBefore)
        {
            return false;
        }

        _commandFailureWarningNotBefore = now + CommandFailureWarningInterval;
        return true;
    }

    private void ResetCommandFailures()
    {
        _retryNotBefore = default;
        _commandFailureWarningNotBefore = default;
    }

    private async Task WaitForRetryAsync()
    {
        // Waits only for the back-off time still remaining; after a reset or once the time has
        // passed, it returns at once.
        var delay = _retryNotBefore - _timeProvider.GetUtcNow();
        if (delay > TimeSpan.Zero)
        {
            await _delay(delay).ConfigureAwait(false);
        }
    }

    private static Task DelayAsync(TimeSpan delay) => Task.Delay(delay);

    /// <summary>
    /// Replaces every device-derived field with a fresh read and resolves the force now, while
    /// keeping game state, speed and threshold from the original input.
    /// </summary>
    private LaunchGuardInput RefreshDeviceState(LaunchGuardInput input)
    {
        var mode = _device.CurrentClutchMode;
        var effectiveMode = _device.EffectiveClutchSnapshotMode;
        var enabled = _device.LaunchGuardEnabled;
        var connected = _device.IsConnected;
        var effectiveStateAvailable = _device.HasEffectiveClutchState;
        var simHubOwnsLeds = _device.LedSourceMode == LedSourceMode.ForceSimHub
            || _device.LedActiveSource == LedActiveSource.SimHub;
        return input with
        {
            Enabled = enabled,
            DeviceConnected = connected,
            EffectiveStateAvailable = effectiveStateAvailable,
            EffectiveClutchSnapshotMode = effectiveMode,
            SimHubOwnsLeds = simHubOwnsLeds,
            ReportedClutchMode = mode,
            Force = ResolveForce()
        };
    }

    private async Task<LaunchGuardInput> SyncEffectiveStateAsync(LaunchGuardInput input)
    {
        // A finished background refresh is consumed first and the device is re-read, so its result
        // reaches this evaluation.
        if (_pendingEffectiveStateRefresh is { IsCompleted: true })
        {
            var refreshed = await TakeEffectiveStateRefreshAsync().ConfigureAwait(false);
            RecordEffectiveStateRefresh(refreshed);
            input = RefreshDeviceState(input);
        }

        // Returns without refreshing when none is needed or when the 250 ms back-off after a
        // failure is still running.
        if (!ShouldRefreshEffectiveState(input) || _timeProvider.GetUtcNow() < _snapshotRefreshNotBefore)
        {
            return input;
        }

        if (input.EffectiveStateAvailable)
        {
            // With a usable snapshot, the refresh runs in the background (one at a time, via ??=)
            // and this evaluation continues on the current state.
            _pendingEffectiveStateRefresh ??= RefreshEffectiveStateAsync();
            return input;
        }

        // Without a snapshot, the evaluation waits for it; this uses the pending task if one
        // exists, otherwise a direct device call whose exception propagates out of
        // ProcessInputAsync.
        var refreshSucceeded = await TakeEffectiveStateRefreshAsync().ConfigureAwait(false);
        RecordEffectiveStateRefresh(refreshSucceeded);
        return RefreshDeviceState(input);
    }

    private Task<bool> TakeEffectiveStateRefreshAsync()
    {
        var pending = _pendingEffectiveStateRefresh;
        if (pending is not null)
        {
            // Clearing the slot ensures each background result is consumed exactly once.
            _pendingEffectiveStateRefresh = null;
            return pending;
        }

        return _device.RefreshEffectiveClutchStateAsync();
    }

    private async Task<bool> RefreshEffectiveStateAsync()
    {
        try
        {
            return await _device.RefreshEffectiveClutchStateAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Turns a background failure into false, so consuming the task later never throws.
            _logger.LogWarning(
                "Launch Guard could not refresh the clutch snapshot for device {DeviceId}: {Message}",
                _device.Id,
                ex.Message);
            return false;
        }
    }

    private void RecordEffectiveStateRefresh(bool refreshed)
    {
        var now = _timeProvider.GetUtcNow();
        // Success clears the back-off and stamps the time; failure leaves the stamp alone and
        // blocks refreshes for 250 ms.
        _snapshotRefreshNotBefore = refreshed ? default : now + SnapshotRefreshRetryDelay;
        if (refreshed)
        {
            _effectiveStateRefreshedAt = now;
        }
    }

    private bool ShouldRefreshEffectiveState(LaunchGuardInput input)
    {
        // Because && binds tighter than ||, a refresh is wanted when Enabled and GameRunning are
        // both true or a Hold force is active. A snapshot taken at T is refreshed at T+2 s but not
        // at T+1.9 s; a missing snapshot is always refreshed, subject to the back-off.
        return (input.Enabled && input.GameRunning || input.Force == LaunchGuardForce.Hold)
            && input.DeviceConnected
            && !input.SimHubOwnsLeds
            && (!input.EffectiveStateAvailable
                || _timeProvider.GetUtcNow() - _effectiveStateRefreshedAt >= EffectiveStateRefreshInterval);
    }

    private LaunchGuardInput CreateInput(TelemetryData? telemetryData)
    {
        // Null telemetry, as passed by the force and teardown paths, gives GameRunning false and
        // speed 0.
        var gameRunning = telemetryData is { IsNull: false } &&
                          telemetryData.DrivingState != TelemetryDrivingState.NotDriving;
        // Non-finite speeds become 0 and negative ones are clamped: −3 gives 0 and NaN gives 0.
        var speedKmh = gameRunning && telemetryData is not null && float.IsFinite(telemetryData.Speed)
            ? Math.Max(0f, telemetryData.Speed)
            : 0f;

        var simHubOwnsLeds = _device.LedSourceMode == LedSourceMode.ForceSimHub
            || _device.LedActiveSource == LedActiveSource.SimHub;
        return new LaunchGuardInput(
            _device.LaunchGuardEnabled,
            gameRunning,
            _device.IsConnected,
            _device.HasEffectiveClutchState,
            _device.EffectiveClutchSnapshotMode,
            simHubOwnsLeds,
            speedKmh,
            _device.LaunchGuardSpeedKmh,
            _device.CurrentClutchMode,
            LaunchGuardForce.None);
    }
}
