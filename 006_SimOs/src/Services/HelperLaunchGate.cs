namespace SimOs.Services;

internal readonly record struct HelperLaunchGuidance(
    HelperLaunchAction Action,
    TimeSpan Delay,
    string? Reason);

/// <summary>
/// Throttles helper relaunch attempts after failures and gives up once they
/// keep failing. See <see cref="Evaluate"/> for the backoff and
/// verification-refusal rules.
/// </summary>
internal sealed class HelperLaunchGate
{
    internal const int MaxConsecutiveVerificationRefusals = 2;
    internal const int MaxConsecutiveFailures = 5;
    internal static readonly TimeSpan GiveUpCooldown = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan[] BackoffDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
    ];

    private readonly TimeProvider _timeProvider;
    private int _consecutiveFailures;
    private int _consecutiveRefusals;
    private long? _lastAttemptTimestamp;

    public HelperLaunchGate(TimeProvider timeProvider) => _timeProvider = timeProvider;

    /// <summary>
    /// What a launch attempt should do right now. Callers inspect the result and
    /// decide; the gate records what actually happened via
    /// <see cref="RecordSuccess"/>/<see cref="RecordFailure"/>. Once
    /// <see cref="GiveUpCooldown"/> has passed since the last attempt, the failure
    /// and refusal streaks are cleared.
    /// </summary>
    public HelperLaunchGuidance Evaluate()
    {
        // Cooldown is measured from the last failure, so a gate that gave up allows launches again
        // five minutes later.
        if (_lastAttemptTimestamp is { } expiredAttempt
            && _timeProvider.GetElapsedTime(expiredAttempt) >= GiveUpCooldown)
        {
            _consecutiveFailures = 0;
            _consecutiveRefusals = 0;
        }

        // Repeated verification refusals give up early instead of relaunching.
        if (_consecutiveRefusals >= MaxConsecutiveVerificationRefusals)
            return new(HelperLaunchAction.GiveUp, TimeSpan.Zero,
                $"Helper server verification was refused {_consecutiveRefusals} times in a row.");

        // Refusals also count as failures, so mixed streaks reach this limit.
        if (_consecutiveFailures >= MaxConsecutiveFailures)
            return new(HelperLaunchAction.GiveUp, TimeSpan.Zero,
                $"The helper failed to start {_consecutiveFailures} times in a row.");

        // A null timestamp means no failure since the last success, so launch immediately.
        if (_consecutiveFailures == 0 || _lastAttemptTimestamp is not { } lastAttempt)
            return new(HelperLaunchAction.Launch, TimeSpan.Zero, null);

        // Failures past the table reuse the last entry: streaks of 1–4 wait 1, 2, 4, 8 s, and
        // longer streaks stay at 8 s.
        var backoffIndex = Math.Min(_consecutiveFailures - 1, BackoffDelays.Length - 1);
        // Delay counts from the last recorded failure, e.g. 3 failures with 1.5 s elapsed leaves
        // 2.5 s to wait.
        var remaining = BackoffDelays[backoffIndex] - _timeProvider.GetElapsedTime(lastAttempt);
        return remaining > TimeSpan.Zero
            ? new(HelperLaunchAction.Wait, remaining, null)
            : new(HelperLaunchAction.Launch, TimeSpan.Zero, null);
    }

    public void RecordSuccess()
    {
        _consecutiveFailures = 0;
        _consecutiveRefusals = 0;
        _lastAttemptTimestamp = null;
    }

    public void RecordFailure(bool wasVerificationRefusal)
    {
        _consecutiveFailures++;
        // The streak counts *consecutive* refusals: one success resets it
        // (RecordSuccess), and so does any other kind of failure here.
        _consecutiveRefusals = wasVerificationRefusal ? _consecutiveRefusals + 1 : 0;
        // Only failures stamp the time; success clears it so cooldown and backoff never apply
        // after one.
        _lastAttemptTimestamp = _timeProvider.GetTimestamp();
    }
}
