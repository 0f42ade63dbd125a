using System.Collections.Immutable;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// One walk through the check: the steps in order, each shown on the wheel and held
/// until it is answered, then one record of how it went.
/// </summary>
public sealed class WheelCheckRun
{
    readonly IWheelCheckLedSession? _leds;
    readonly Func<CancellationToken, Task<IWheelCheckScreenSession?>>? _openScreen;
    readonly TimeProvider _timeProvider;
    readonly Func<ValueTask>? _onFinished;
    readonly object _gate = new();
    TaskCompletionSource? _answer;
    int _started;

    public static readonly TimeSpan DefaultFrameInterval = TimeSpan.FromMilliseconds(500);
    public static readonly TimeSpan MinimumFrameInterval = TimeSpan.FromMilliseconds(100);
    public static readonly TimeSpan MaximumFrameInterval = TimeSpan.FromMilliseconds(2000);

    public event EventHandler? CurrentStepChanged;

    public WheelCheckRun(WheelCheckRecord template,
                         IReadOnlyList<WheelCheckStep> steps,
                         IWheelCheckLedSession? leds,
                         Func<CancellationToken, Task<IWheelCheckScreenSession?>>? openScreen,
                         TimeProvider? timeProvider = null,
                         TimeSpan? frameInterval = null,
                         Func<ValueTask>? onFinished = null)
    {
        Template = template ?? throw new ArgumentNullException(nameof(template));
        Steps = steps ?? throw new ArgumentNullException(nameof(steps));
        _leds = leds;
        _openScreen = openScreen;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _onFinished = onFinished;
        FrameInterval = frameInterval ?? DefaultFrameInterval;
    }

    public WheelCheckRecord Template { get; }

    public IReadOnlyList<WheelCheckStep> Steps { get; }

    /// <summary>The step on the wheel right now; null before it starts.</summary>
    public WheelCheckStep? CurrentStep { get; private set; }

    /// <summary>How often a step with more than one frame moves on to its next frame; kept between 100 and 2000 ms.</summary>
    public TimeSpan FrameInterval
    {
        get;
        // Clamped in ticks: 50 ms becomes 100 ms and 5 s becomes 2000 ms.
        set => field = TimeSpan.FromTicks(Math.Clamp(value.Ticks,
            MinimumFrameInterval.Ticks,
            MaximumFrameInterval.Ticks));
    }

    /// <summary>
    /// Take the wheel's answer for the step on it: Pass or Fail with an optional reason.
    /// True when the answer was taken, false when there was nothing to answer (no run started,
    /// or the step is already resolved). Safe to call from the UI dispatcher.
    /// </summary>
    public bool Answer(WheelCheckVerdict verdict, string? reason = null, IReadOnlyList<string>? missing = null)
    {
        lock (_gate)
        {
            var step = CurrentStep;
            var answer = _answer;

            // Pending is not an answer; taking it would leave the step unresolved while still
            // releasing the wait.
            if (step is null || step.IsResolved || answer is null || verdict == WheelCheckVerdict.Pending)
                return false;

            step.Resolve(verdict, reason, missing);
            answer.TrySetResult();
            return true;
        }
    }

    /// <summary>
    /// Walk the whole check. A screen step opens a screen session, is shown, and waits for its
    /// answer; the LED session is released once the last LED step has been answered. A screen
    /// step with no screen session fails on its own and skips the untaken touch checks after it.
    /// Cancellation marks the record as not finished; the run releases what was handed to it.
    /// </summary>
    public async Task<WheelCheckRecord> RunAsync(CancellationToken cancellationToken = default)
    {
        // Interlocked exchange makes a second call fail even when two callers race; a run's steps
        // are resolved in place, so they cannot be walked twice.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("A wheel check runs once.");

        var started = _timeProvider.GetUtcNow();
        var leds = _leds;
        IWheelCheckScreenSession? screen = null;
        var cancelled = false;
        // Taken before the walk, from steps still pending, so steps resolved earlier never hold
        // the LED session open; -1 when no step drives LEDs.
        var lastLedStep = LastIndex(static step => step.DrivesLeds && !step.IsResolved);

        try
        {
            for (var index = 0; index < Steps.Count; index++)
            {
                var step = Steps[index];
                if (step.IsResolved)
                    continue;

                if (step.Kind == WheelCheckStepKind.Screen)
                {
                    // Each screen step asks for a fresh session; one still open for a touch check
                    // is closed first.
                    await CloseScreenAsync(screen);
                    screen = null;
                    screen = _openScreen is null ? null : await _openScreen(cancellationToken);
                    if (screen is null)
                    {
                        step.Resolve(WheelCheckVerdict.Fail, "Screen not found");
                        // Touch checks after a missing screen have nothing to touch, so they are
                        // marked Skipped rather than left pending, which would make the record
                        // NotFinished.
                        ResolveTouchAfterMissingScreen(index);
                        continue;
                    }
                }

                await PlayAsync(step, leds, screen, cancellationToken);

                // The LEDs are released as soon as the last LED step is answered, not at the end
                // of the run.
                if (index == lastLedStep && leds is not null)
                {
                    await leds.DisposeAsync();
                    leds = null;
                }

                // A touched screen answers itself; the other screens' windows stay up until
                // the touch on them is asked.
                if (step.Kind == WheelCheckStepKind.Touch
                    || (step.Kind == WheelCheckStepKind.Screen && !HasPendingTouch(index)))
                {
                    await CloseScreenAsync(screen);
                    screen = null;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            cancelled = true;
        }
        finally
        {
            // Clearing the current step first tells listeners the wheel shows nothing before the
            // sessions are released.
            SetCurrent(null);
            if (leds is not null)
                await leds.DisposeAsync();
            await CloseScreenAsync(screen);
            // Runs even after cancellation, so SimHub is restarted however the run ends.
            if (_onFinished is not null)
                await _onFinished();
        }

        return BuildRecord(started, _timeProvider.GetUtcNow(), cancelled);
    }

    static async Task CloseScreenAsync(IWheelCheckScreenSession? screen)
    {
        if (screen is not null)
            await screen.DisposeAsync();
    }

    async Task PlayAsync(WheelCheckStep step, IWheelCheckLedSession? leds, IWheelCheckScreenSession? screen,
                         CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so Answer, which completes this inside the lock and may
        // be called from the UI dispatcher, does not run the rest of the walk on its own thread.
        var answer = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Published under the lock so Answer sees either no answer or this one, never a stale one
        // from the previous step.
        lock (_gate)
            _answer = answer;

        var startedAt = _timeProvider.GetTimestamp();
        EventHandler? onTouch = null;

        if (step.Kind == WheelCheckStepKind.Touch && screen is not null)
        {
            // Any touch on the screen passes the step; Answer returns false once it is already
            // resolved, so repeated touches are ignored.
            onTouch = (_, _) => Answer(WheelCheckVerdict.Pass);
            screen.Touched += onTouch;
        }

        // Set only after the answer source and touch handler are in place, so a listener that
        // answers straight away is never lost.
        SetCurrent(step);

        try
        {
            if (step.DrivesLeds && leds is not null && step.Frames.Count > 0)
            {
                var frame = 0;
                // Frames cycle until answered: with 3 frames at 500 ms the wheel shows 0, 1, 2, 0…
                // changing every half second.
                while (!answer.Task.IsCompleted)
                {
                    await leds.ShowAsync(step.Frames[frame % step.Frames.Count]);
                    // A single frame stays on the LEDs, so there is no need to redraw it.
                    if (step.Frames.Count == 1)
                        break;

                    // Linked so the frame delay ends either when the caller cancels or when it is
                    // cancelled below after an early answer, leaving no timer behind.
                    using var frameEnd = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var wait = Task.Delay(FrameInterval, _timeProvider, frameEnd.Token);
                    await Task.WhenAny(answer.Task, wait);
                    await frameEnd.CancelAsync();
                    cancellationToken.ThrowIfCancellationRequested();
                    frame++;
                }
            }

            // Also covers steps without LED frames, and is where cancellation surfaces when the
            // step has no animation.
            await answer.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            if (onTouch is not null)
                screen!.Touched -= onTouch;

            lock (_gate)
                _answer = null;

            // Measured even when the step is cancelled, so the record keeps how long it was on.
            step.Duration = _timeProvider.GetElapsedTime(startedAt);
        }
    }

    void SetCurrent(WheelCheckStep? step)
    {
        lock (_gate)
        {
            // Raises the event only when the step really changes; raising it outside the lock
            // keeps handlers from running while it is held.
            if (ReferenceEquals(CurrentStep, step))
                return;
            CurrentStep = step;
        }
        CurrentStepChanged?.Invoke(this, EventArgs.Empty);
    }

    int LastIndex(Func<WheelCheckStep, bool> predicate)
    {
        for (var index = Steps.Count - 1; index >= 0; index--)
            if (predicate(Steps[index]))
                return index;
        return -1;
    }

    /// <summary>True when a later, untaken touch check would still be answered on the open screen.</summary>
    bool HasPendingTouch(int screenIndex)
        => Steps.Skip(screenIndex + 1).Any(static step => step.Kind == WheelCheckStepKind.Touch && !step.IsResolved);

    void ResolveTouchAfterMissingScreen(int screenIndex)
    {
        const string reason = "Screen not found";
        foreach (var step in Steps.Skip(screenIndex + 1)
            .Where(static step => step.Kind == WheelCheckStepKind.Touch && !step.IsResolved))
        {
            step.Resolve(WheelCheckVerdict.Skipped, reason);
        }
    }

    WheelCheckRecord BuildRecord(DateTimeOffset started, DateTimeOffset finished, bool cancelled)
    {
        // Cancelled or any pending step makes Incomplete; otherwise a single Fail verdict makes Fail,
        // and Skipped steps still allow Pass.
        var result = cancelled
            ? WheelCheckRunResult.Incomplete
            : Steps.Any(static step => !step.IsResolved)
                ? WheelCheckRunResult.Incomplete
                : Steps.Any(static step => step.Verdict == WheelCheckVerdict.Fail)
                    ? WheelCheckRunResult.Fail
                    : WheelCheckRunResult.Pass;

        return Template with
        {
            StartedUtc = started,
            FinishedUtc = finished,
            Result = result,
            FrameIntervalMs = (int)FrameInterval.TotalMilliseconds,
            Steps = Steps.Select(step => new WheelCheckRecordStep(
                step.Id,
                step.Verdict,
                step.Reason,
                (long)step.Duration.TotalMilliseconds,
                step.Missing.Count > 0 ? step.Missing : null)).ToArray()
        };
    }
}
