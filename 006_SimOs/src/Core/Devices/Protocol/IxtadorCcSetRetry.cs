namespace SimOs.Core.Devices.Protocol;

/// <summary>
/// What one attempt of <see cref="IxtadorCcSetRetryPolicy"/> yields, so a caller branches on the outcome
/// instead of catching it.
/// </summary>
public readonly record struct IxtadorCcSetAttempt(IxtadorCcSetStatus Status, WireStatus WireStatus)
{
    /// <summary>The wheel confirmed the command.</summary>
    public static IxtadorCcSetAttempt Confirmed => new(IxtadorCcSetStatus.Confirmed, WireStatus.Ok);

    /// <summary>No reply arrived.</summary>
    public static IxtadorCcSetAttempt Silent => new(IxtadorCcSetStatus.Silent, WireStatus.Ok);

    /// <summary>The wheel reported the command as pending.</summary>
    public static IxtadorCcSetAttempt Pending => new(IxtadorCcSetStatus.Pending, WireStatus.Pending);

    /// <summary>Refused because the wheel was being configured.</summary>
    public static IxtadorCcSetAttempt RefusedByOnWheelConfiguration => new(IxtadorCcSetStatus.RefusedByOnWheelConfiguration, WireStatus.Busy);

    /// <summary>Refused by the settings store.</summary>
    public static IxtadorCcSetAttempt RefusedBySettingsStore => new(IxtadorCcSetStatus.RefusedBySettingsStore, WireStatus.Busy);

    /// <summary>A refusal carrying the wire <paramref name="status"/>.</summary>
    public static IxtadorCcSetAttempt Refused(WireStatus status) => new(IxtadorCcSetStatus.Refused, status);
}

/// <summary>What the guarded command achieved by the time the retry finished, and after how many attempts.</summary>
public readonly record struct IxtadorCcSetResult(IxtadorCcSetStatus Status, WireStatus WireStatus, int Attempts);

/// <summary>
/// Repeats a SET attempt <see cref="IxtadorCcTransport.SetResendInterval"/> apart until it is confirmed,
/// finally refused, or the next resend would pass <see cref="IxtadorCcTransport.SetConfirmationTimeout"/>.
/// A pending reply counts as applied.
/// </summary>
public sealed class IxtadorCcSetRetryPolicy
{
    private readonly TimeSpan _resendInterval;
    private readonly TimeSpan _giveUpAfter;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeProvider _timeProvider;

    public IxtadorCcSetRetryPolicy() : this(TimeProvider.System)
    {
    }

    public IxtadorCcSetRetryPolicy(TimeProvider timeProvider) : this(
        IxtadorCcTransport.SetResendInterval,
        IxtadorCcTransport.SetConfirmationTimeout,
        (duration, cancellationToken) => Task.Delay(duration, timeProvider, cancellationToken),
        timeProvider)
    {
    }

    internal IxtadorCcSetRetryPolicy(
        TimeSpan resendInterval,
        TimeSpan giveUpAfter,
        Func<TimeSpan, CancellationToken, Task> delay,
        TimeProvider timeProvider)
    {
        _resendInterval = resendInterval;
        _giveUpAfter = giveUpAfter;
        _delay = delay;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Runs <paramref name="attempt"/> without a verification step.
    /// </summary>
    public Task<IxtadorCcSetResult> RunAsync(
        Func<CancellationToken, Task<IxtadorCcSetAttempt>> attempt,
        CancellationToken cancellationToken = default) =>
        RunAsync(attempt, verify: null, cancellationToken);

    /// <summary>
    /// <paramref name="attempt"/> sends; once a pending reply marked the command as applied,
    /// <paramref name="verify"/> is run instead. May be null: then the attempt is repeated until
    /// the window closes.
    /// </summary>
    public async Task<IxtadorCcSetResult> RunAsync(
        Func<CancellationToken, Task<IxtadorCcSetAttempt>> attempt,
        Func<CancellationToken, Task<IxtadorCcSetAttempt>>? verify,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);

        // The timeout counts from the first attempt, so time spent inside attempts also uses up
        // the window.
        long startedAt = _timeProvider.GetTimestamp();

        int attempts = 0;

        // Once applied, a later outcome cannot undo it; only a confirmation ends the retry early.
        bool applied = false;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // After a pending reply, the verify step replaces resending when one is given;
            // otherwise the same attempt is sent again.
            IxtadorCcSetAttempt outcome = await (applied && verify is not null ? verify : attempt)(cancellationToken).ConfigureAwait(false);
            attempts++;

            if (outcome.Status == IxtadorCcSetStatus.Confirmed)
            {
                return new IxtadorCcSetResult(IxtadorCcSetStatus.Confirmed, WireStatus.Ok, attempts);
            }

            // Pending is sticky: a later silent or refused outcome still ends as Pending rather
            // than as that outcome.
            applied = applied || outcome.Status == IxtadorCcSetStatus.Pending;

            // A final refusal only ends the retry before the command was applied; after that only
            // a confirmation or the window ends it.
            if (!applied && IsFinalRefusal(outcome))
            {
                return new IxtadorCcSetResult(outcome.Status, outcome.WireStatus, attempts);
            }

            // The bound is checked before the wait, against the wait the next send implies.
            if (_timeProvider.GetElapsedTime(startedAt) + _resendInterval >= _giveUpAfter)
            {
                // On timeout an applied command reports Pending, otherwise the last outcome is
                // reported as it stands.
                return applied
                    ? new IxtadorCcSetResult(IxtadorCcSetStatus.Pending, WireStatus.Pending, attempts)
                    : new IxtadorCcSetResult(outcome.Status, outcome.WireStatus, attempts);
            }

            // A cancelled token ends the retry here with an exception rather than a result.
            await _delay(_resendInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Whether the attempt ends the retry: a configuration or settings-store refusal, or a refusal
    /// whose wire status is neither Ok, Pending nor transient.
    /// </summary>
    private static bool IsFinalRefusal(IxtadorCcSetAttempt outcome)
    {
        if (outcome.Status is IxtadorCcSetStatus.RefusedByOnWheelConfiguration or IxtadorCcSetStatus.RefusedBySettingsStore)
        {
            return true;
        }

        // A Refused outcome with an Ok, Pending or transient wire status is retried instead of
        // ending the run.
        return outcome.Status == IxtadorCcSetStatus.Refused
            && outcome.WireStatus is not WireStatus.Ok and not WireStatus.Pending
            && !IxtadorCcTransport.IsTransient(outcome.WireStatus);
    }
}
