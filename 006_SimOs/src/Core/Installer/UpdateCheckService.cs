/*
 * Runs update checks over a fixed set of installer components and publishes each result through
 * observable properties. Every check goes through CheckForUpdatesAsync, which under _sync lets
 * concurrent callers share one in-flight check; a post-install request that arrives mid-check is
 * queued to run a fresh check afterwards. RunCheckCoreAsync asks the registry about each step,
 * gathers targets and derives a Cancelled, PartialFailure or Complete status.
 * SuspendForInstallationAsync and ResumeAfterInstallationAsync are meant to be paired: they count
 * holds, cancel and drain the active check, and block publication until the last hold is released.
 * StartPeriodicChecks runs a loop whose next delay depends on each result's status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Logging;

namespace SimOs.Core.Installer;

[ServiceRegistration(Lifetime.Singleton)]
public partial class UpdateCheckService(InstallationStepRegistry registry, ILoggerAdapter<UpdateCheckService> logger) : ObservableObject, IDisposable
{
    /// <summary>
    /// The first periodic check waits InitialDelay; after that a Complete result waits
    /// RefreshInterval and any other status retries after RetryInterval.
    /// </summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(15);

    private readonly InstallationStepRegistry _registry = registry;
    private readonly ILoggerAdapter<UpdateCheckService> _logger = logger;
    /// <summary>
    /// Defaults to the system clock; the three-argument constructor replaces it, and it drives both
    /// Task.Delay and every snapshot timestamp.
    /// </summary>
    private readonly TimeProvider _timeProvider = TimeProvider.System;
    /// <summary>
    /// Cancelled by StopPeriodicChecksAsync or Dispose and linked into each check; once cancelled,
    /// results are no longer published and resuming returns a Cancelled snapshot.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _sync = new();

    /// <summary>
    /// The shared in-flight check; _postInstallRefresh is a single queued follow-up check for
    /// PostInstall requests.
    /// </summary>
    private Task<UpdateCheckSnapshot>? _runningCheck;
    private Task<UpdateCheckSnapshot>? _postInstallRefresh;
    private Task? _periodicTask;
    /// <summary>
    /// The registry step currently awaited, kept after cancellation until it actually completes so
    /// suspension can wait for it.
    /// </summary>
    private Task? _pendingStepTask;
    private CancellationTokenSource? _activeCheckCancellation;
    private bool _initialPublished;
    /// <summary>
    /// Volatile because RunCheckCoreAsync reads it outside the lock.
    /// </summary>
    private volatile bool _publicationSuspended;
    /// <summary>
    /// Number of unreleased suspensions; while nonzero, new checks return Cancelled without
    /// running.
    /// </summary>
    private int _installationHolds;
    private bool _disposed;

    public UpdateCheckService(
        InstallationStepRegistry registry,
        ILoggerAdapter<UpdateCheckService> logger,
        TimeProvider timeProvider)
        : this(registry, logger)
    {
        _timeProvider = timeProvider;
    }

    [ObservableProperty]
    public partial bool HasUpdatesAvailable { get; set; }

    [ObservableProperty]
    public partial InstallerComponentFlags AvailableUpdates { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<InstallationStep> AvailableSteps { get; set; } = Array.Empty<InstallationStep>();

    [ObservableProperty]
    public partial UpdateCheckSnapshot? Snapshot { get; set; }

    public void StartPeriodicChecks()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // ??= starts at most one loop; the field is never cleared, so a stopped loop is not
            // restarted.
            _periodicTask ??= RunPeriodicChecksAsync(_lifetime.Token);
        }
    }

    public async Task StopPeriodicChecksAsync()
    {
        Task? periodic;
        Task<UpdateCheckSnapshot>? running;
        Task<UpdateCheckSnapshot>? postInstall;
        lock (_sync)
        {
            // Tasks are captured under the lock but awaited outside it, since their continuations
            // take _sync.
            _lifetime.Cancel();
            periodic = _periodicTask;
            running = _runningCheck;
            postInstall = _postInstallRefresh;
        }

        if (periodic is not null) await periodic;
        if (running is not null) await running;
        if (postInstall is not null) await postInstall;
    }

    /// <summary>
    /// Cancels/fences update checks and holds background checks off the UI-owned side-effecting
    /// install session. Holds are counted so an integration cannot resume another owner's session.
    /// </summary>
    public async Task SuspendForInstallationAsync()
    {
        Task<UpdateCheckSnapshot>? running;
        Task? pendingStep;
        lock (_sync)
        {
            // Publication is blocked before the active check is cancelled, so its partial result
            // is not published.
            _installationHolds++;
            _publicationSuspended = true;
            _activeCheckCancellation?.Cancel();
            running = _runningCheck;
        }

        if (running is not null)
        {
            await running;
        }

        // Read after the check returns, because a step that ignored cancellation may still be
        // running.
        lock (_sync) pendingStep = _pendingStepTask;
        if (pendingStep is not null)
        {
            try
            {
                // A step that cannot be cancelled is still awaited here, so no suspended check
                // continues behind the UI's install session.
                await pendingStep;
            }
#pragma warning disable CA1031 // The step's owner reports its own failure; quiescence still must complete.
            catch (Exception ex)
#pragma warning restore CA1031
            {
                _logger.LogWarning("Suspended update check finished with error: {Error}", ex.Message);
            }
        }

        // Cleared after draining so the UI shows no updates during the install.
        AvailableUpdates = InstallerComponentFlags.None;
        AvailableSteps = Array.Empty<InstallationStep>();
        HasUpdatesAvailable = false;
        Snapshot = null;
    }

    public Task<UpdateCheckSnapshot> ResumeAfterInstallationAsync()
    {
        lock (_sync)
        {
            if (_installationHolds == 0)
                throw new InvalidOperationException("Update checks are not suspended for installation.");
            // With two holds, the first resume drops the count to 1 and returns the current
            // Snapshot (null after suspension, so a Cancelled placeholder) without checking.
            if (--_installationHolds != 0)
            {
                return Task.FromResult(Snapshot ?? new UpdateCheckSnapshot(
                    UpdateCheckReason.PostInstall, UpdateCheckStatus.Cancelled, _timeProvider.GetUtcNow(),
                    Array.Empty<UpdateTarget>(), InstallerComponentFlags.None, Array.Empty<InstallationStep>()));
            }

            _publicationSuspended = false;
            // If the service was stopped or periodic checks were never started, no check runs
            // after the last release.
            if (_disposed || _lifetime.IsCancellationRequested || _periodicTask is null)
            {
                return Task.FromResult(new UpdateCheckSnapshot(
                    UpdateCheckReason.PostInstall, UpdateCheckStatus.Cancelled, _timeProvider.GetUtcNow(),
                    Array.Empty<UpdateTarget>(), InstallerComponentFlags.None, Array.Empty<InstallationStep>()));
            }

            // CancellationToken.None leaves the post-install check bounded only by _lifetime and
            // by later suspensions.
            return CheckForUpdatesAsync(UpdateCheckReason.PostInstall, CancellationToken.None);
        }
    }

    /// <summary>
    /// Manual check whose snapshot is discarded; results arrive through the properties.
    /// </summary>
    public async Task CheckForUpdatesAsync(CancellationToken ct = default) =>
        await CheckForUpdatesAsync(UpdateCheckReason.Manual, ct);

    public Task<UpdateCheckSnapshot> CheckForUpdatesAsync(UpdateCheckReason reason, CancellationToken ct = default)
    {
        Task<UpdateCheckSnapshot> current;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // While held, callers get a Cancelled snapshot carrying their reason.
            if (_installationHolds != 0)
            {
                return Task.FromResult(new UpdateCheckSnapshot(
                    reason, UpdateCheckStatus.Cancelled, _timeProvider.GetUtcNow(), Array.Empty<UpdateTarget>(),
                    InstallerComponentFlags.None, Array.Empty<InstallationStep>()));
            }

            // The new task is returned to this caller and shared by any caller arriving before it
            // completes; later callers' tokens are not applied to it.
            if (_runningCheck is null || _runningCheck.IsCompleted)
            {
                _runningCheck = RunCheckAsync(reason, ct);
                return _runningCheck;
            }

            // A PostInstall request must not reuse a check that started before the install, so one
            // follow-up is queued and reused until it completes; other reasons simply join the
            // running check.
            if (reason == UpdateCheckReason.PostInstall)
                _postInstallRefresh = _postInstallRefresh is null || _postInstallRefresh.IsCompleted
                    ? CheckAfterRunningAsync(_runningCheck, reason, ct)
                    : _postInstallRefresh;
            current = reason == UpdateCheckReason.PostInstall ? _postInstallRefresh : _runningCheck;
        }

        return current;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        lock (_sync)
        {
            // Repeated calls return here, so disposal happens once.
            if (_disposed) return;
            _disposed = true;
            _lifetime.Cancel();
            _activeCheckCancellation?.Dispose();
        }
        // Disposed outside the lock after cancellation has been signalled.
        _lifetime.Dispose();
    }

    private async Task<UpdateCheckSnapshot> CheckAfterRunningAsync(
        Task<UpdateCheckSnapshot> prior, UpdateCheckReason reason, CancellationToken ct)
    {
        // The prior result is what gets returned if the loop exits before starting its own check.
        UpdateCheckSnapshot snapshot = await prior;
        bool started;
        do
        {
            started = false;
            Task<UpdateCheckSnapshot> next;
            lock (_sync)
            {
                // Stopped, cancelled by the caller or suspended again: return the last observed
                // snapshot without starting a check.
                if (_lifetime.IsCancellationRequested || ct.IsCancellationRequested || _installationHolds != 0)
                    return snapshot;
                // If another caller started a check meanwhile, it is awaited and the loop repeats;
                // only a check started here ends the loop.
                if (_runningCheck is { IsCompleted: false })
                {
                    next = _runningCheck;
                }
                else
                {
                    next = RunCheckAsync(reason, ct);
                    _runningCheck = next;
                    started = true;
                }
            }
            snapshot = await next;
        }
        while (!started);
        return snapshot;
    }

    private async Task RunPeriodicChecksAsync(CancellationToken ct)
    {
        TimeSpan delay = InitialDelay;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancellation makes the delay throw, which the filtered catch below absorbs.
                await Task.Delay(delay, _timeProvider, ct);
                // Goes through the shared entry point, so it may join a manual check; while
                // suspended it gets Cancelled and the retry interval applies.
                UpdateCheckSnapshot snapshot = await CheckForUpdatesAsync(UpdateCheckReason.Periodic, ct);
                delay = snapshot.Status == UpdateCheckStatus.Complete ? RefreshInterval : RetryInterval;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task<UpdateCheckSnapshot> RunCheckAsync(UpdateCheckReason requestedReason, CancellationToken ct)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        // Stored so SuspendForInstallationAsync can cancel this check; the linked token fires on
        // either the caller's token or _lifetime.
        _activeCheckCancellation = linked;
        try
        {
            return await RunCheckCoreAsync(requestedReason, linked.Token);
        }
        finally
        {
            // Cleared before `using` disposes the linked source.
            lock (_sync) _activeCheckCancellation = null;
        }
    }

    private async Task<UpdateCheckSnapshot> RunCheckCoreAsync(
        UpdateCheckReason requestedReason, CancellationToken token)
    {
        // Until a non-cancelled result has been published, every check reports reason Initial
        // whatever was requested.
        UpdateCheckReason reason = _initialPublished ? requestedReason : UpdateCheckReason.Initial;
        if (!_publicationSuspended)
        {
            Snapshot = new UpdateCheckSnapshot(
                reason, UpdateCheckStatus.Checking, _timeProvider.GetUtcNow(), Array.Empty<UpdateTarget>(),
                InstallerComponentFlags.None, Array.Empty<InstallationStep>());
        }

        InstallerComponentFlags available = InstallerComponentFlags.None;
        List<InstallationStep> steps = [];
        List<UpdateTarget> targets = [];
        bool failed = false;
        foreach (InstallationStep step in _registry.GetStepsForFlags(
                     InstallerComponentFlags.SimHub | InstallerComponentFlags.LoveCarDataProfiles |
                     InstallerComponentFlags.FirmwareUpdate | InstallerComponentFlags.AppUpdate |
                     InstallerComponentFlags.AtsrPlugin))
        {
            // Cancellation stops before the next step; remaining steps are not reported at all.
            if (token.IsCancellationRequested) break;
            try
            {
                Task<(bool Available, IReadOnlyList<UpdateTarget> Targets)> pending =
                    _registry.CheckStepAsync(step, token);
                // Recorded so suspension can await a step that ignores cancellation.
                lock (_sync) _pendingStepTask = pending;
                bool stepAvailable;
                IReadOnlyList<UpdateTarget> stepTargets;
                try
                {
                    (stepAvailable, stepTargets) =
                        await ObserveUntilCancelledAsync(pending, token);
                }
                finally
                {
                    // A step abandoned while still running stays recorded for
                    // SuspendForInstallationAsync to drain.
                    if (pending.IsCompleted)
                    {
                        lock (_sync) _pendingStepTask = null;
                    }
                }
                targets.AddRange(stepTargets);
                foreach (UpdateTarget target in stepTargets)
                    failed |= !target.CheckComplete || target.Status is UpdateTargetStatus.Unknown or UpdateTargetStatus.Failed;
                // Targets are kept even when the step reports nothing available.
                if (!stepAvailable) continue;
                available |= step.Flag;
                steps.Add(step);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Leaving the loop here yields status Cancelled, since the token is checked below.
                break;
            }
#pragma warning disable CA1031 // One source's failure must not prevent other sources from being checked.
            catch (Exception ex)
#pragma warning restore CA1031
            {
                // A throwing step is recorded as a Failed target and checking continues with the
                // next step.
                failed = true;
                targets.Add(new UpdateTarget(step.Flag, step.Title, UpdateTargetStatus.Failed));
                _logger.LogWarning("Failed to check {StepTitle}: {Error}", step.Title, ex.Message);
            }
        }

        // Cancellation outranks failures: a step failure followed by suspension still yields
        // Cancelled.
        bool cancelled = token.IsCancellationRequested;
        UpdateCheckStatus status = cancelled ? UpdateCheckStatus.Cancelled :
            failed ? UpdateCheckStatus.PartialFailure : UpdateCheckStatus.Complete;
        UpdateCheckSnapshot snapshot = new(
            reason, status, _timeProvider.GetUtcNow(), targets.ToArray(), available, steps.ToArray());

        // When stopped or suspended nothing is published, but the snapshot is still returned to
        // the caller.
        if (!_lifetime.IsCancellationRequested && !_publicationSuspended)
        {
            _publicationSuspended = false;
            AvailableUpdates = available;
            AvailableSteps = steps.ToArray();
            HasUpdatesAvailable = available != InstallerComponentFlags.None;
            Snapshot = snapshot;
            // A cancelled result is published but does not end the Initial phase.
            if (!cancelled) _initialPublished = true;
        }
        return snapshot;
    }

    private static async Task<T> ObserveUntilCancelledAsync<T>(Task<T> pending, CancellationToken token)
    {
        try
        {
            // WaitAsync returns early when the token fires without stopping the pending task.
            return await pending.WaitAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The step may not support cancellation. Never dispose/abandon the
            // continuing step; observe its eventual completion.
            _ = pending.ContinueWith(
                completed => _ = completed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // Rethrown so RunCheckCoreAsync's filtered catch ends its loop.
            throw;
        }
    }
}
