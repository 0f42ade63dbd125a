using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Core.Devices.State;

/// <summary>
/// One attempt to bring a wheel into recovery mode: up to MaxReboots reboots, each followed by a
/// wait for the wheel to come back. A wheel that comes back in app mode is rebooted again.
/// </summary>
public sealed class RecoveryRebootRun : ObservableObject
{
    public const int MaxReboots = 3;

    public static readonly TimeSpan ReturnTimeout = TimeSpan.FromSeconds(30);

    private readonly CancellationTokenSource _cancellation = new();
    private RecoveryRebootOutcome? _outcome;
    private int _currentReboot;

    public RecoveryRebootRun(IRecoveryRebootTarget target, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(target);
        Completion = RunAsync(target, timeProvider);
    }

    /// <summary>Null while the run is going.</summary>
    public RecoveryRebootOutcome? Outcome
    {
        get => _outcome;
        private set => SetProperty(ref _outcome, value);
    }

    /// <summary>The reboot being waited for, 1 to MaxReboots; 0 before the first.</summary>
    public int CurrentReboot
    {
        get => _currentReboot;
        private set => SetProperty(ref _currentReboot, value);
    }

    public Task<RecoveryRebootOutcome> Completion { get; }

    public void Cancel() => _cancellation.Cancel();

    private async Task<RecoveryRebootOutcome> RunAsync(IRecoveryRebootTarget target, TimeProvider timeProvider)
    {
        await Task.Yield();
        var outcome = RecoveryRebootOutcome.TimedOut;
        try
        {
            for (var reboot = 1; reboot <= MaxReboots; reboot++)
            {
                CurrentReboot = reboot;
                var returned = WaitForReturnAsync(target, timeProvider, _cancellation.Token);
                if (!await target.SendRebootAsync(_cancellation.Token).ConfigureAwait(false))
                {
                    outcome = RecoveryRebootOutcome.RebootRejected;
                    break;
                }

                outcome = await returned.ConfigureAwait(false) switch
                {
                    DeviceConnectionState.ConnectedRecoveryMode => RecoveryRebootOutcome.EnteredRecovery,
                    DeviceConnectionState.ConnectedAppMode => RecoveryRebootOutcome.CameBackNormally,
                    null => RecoveryRebootOutcome.TimedOut,
                    _ => RecoveryRebootOutcome.UnexpectedMode,
                };
                if (outcome != RecoveryRebootOutcome.CameBackNormally)
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            outcome = RecoveryRebootOutcome.Cancelled;
        }

        Outcome = outcome;
        return outcome;
    }

    /// <summary>The first connected state after the wheel has left, or null on timeout.</summary>
    private static async Task<DeviceConnectionState?> WaitForReturnAsync(
        IRecoveryRebootTarget target, TimeProvider timeProvider, CancellationToken cancellationToken)
    {
        var returned = new TaskCompletionSource<DeviceConnectionState>(TaskCreationOptions.RunContinuationsAsynchronously);
        var left = false;
        void OnChanged(object? sender, EventArgs e)
        {
            var state = target.ConnectionState;
            if (state is DeviceConnectionState.Disconnected or DeviceConnectionState.NotConnected
                or DeviceConnectionState.Reconnecting or DeviceConnectionState.Transitioning)
                left = true;
            else if (left)
                returned.TrySetResult(state);
        }

        target.ConnectionStateChanged += OnChanged;
        try
        {
            return await returned.Task.WaitAsync(ReturnTimeout, timeProvider, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            target.ConnectionStateChanged -= OnChanged;
        }
    }
}
