using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Protocol;

namespace SimOs.Views.Pages.Device;

/// <summary>
/// Serializes power admission and pacing across copied adapter references for one physical wheel.
/// </summary>
internal sealed class DevicePowerCommandCoordinator
{
    private static readonly TimeSpan PowerCommandInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Keyed by adapter instance, so every copied reference to one adapter shares a coordinator,
    /// and the entry goes away with the adapter.
    /// </summary>
    private static readonly ConditionalWeakTable<SimOsUsbDeviceAdapter, DevicePowerCommandCoordinator>
        Coordinators = [];

    private readonly SimOsUsbDeviceAdapter _adapter;
    /// <summary>
    /// Null until the first send, so the first command is never delayed.
    /// </summary>
    private long? _lastPowerCommandTimestamp;
    private readonly object _flowGate = new();
    private Task _flowTail = Task.CompletedTask;

    /// <summary>Gets or sets the clock used to pace firmware transports; injectable for deterministic tests.</summary>
    internal TimeProvider TimeProvider { get; set; } = TimeProvider.System;

    /// <summary>Gets or sets the admitted-command delay; cancellation observes the owning refresh-scope token.</summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    private DevicePowerCommandCoordinator(SimOsUsbDeviceAdapter adapter)
    {
        _adapter = adapter;
    }

    /// <summary>Returns the coordinator assigned to a physical adapter instance.</summary>
    internal static DevicePowerCommandCoordinator For(SimOsUsbDeviceAdapter adapter)
    {
        // GetValue returns one instance even when callers race on the same adapter.
        return Coordinators.GetValue(adapter, static key => new DevicePowerCommandCoordinator(key));
    }

    /// <summary>Probes the unconfirmed numeric firmware range over the existing paced regardless-of-change lane.</summary>
    internal Task ProbeAsync()
    {
        return RunAsync(async cancellationToken =>
        {
            var firstSentAt = TimeProvider.GetTimestamp();
            while (_adapter.PowerEstimate is null)
            {
                await SendAsync(_adapter.GetPowerEstimateAsync, cancellationToken);
                if (_adapter.PowerEstimate is not null)
                {
                    return;
                }

                // Stops once another resend would reach the confirmation timeout, rather than
                // sending a request that could not be confirmed in time.
                var nextRetryElapsed = TimeProvider.GetElapsedTime(firstSentAt) +
                                       IxtadorCcTransport.SetResendInterval;
                if (nextRetryElapsed >= IxtadorCcTransport.SetConfirmationTimeout)
                {
                    return;
                }

                await Delay(IxtadorCcTransport.SetResendInterval, cancellationToken);
            }
        });
    }

    /// <summary>Runs one complete writer flow after preceding writer flows and prior pacing complete.</summary>
    internal async Task RunAsync(Func<CancellationToken, Task> flow)
    {
        // Completes asynchronously so the next queued flow does not run inline inside this flow's
        // finally block.
        var turn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previousFlow;
        lock (_flowGate)
        {
            previousFlow = _flowTail;
            // Swapping the tail under the lock queues flows in call order.
            _flowTail = turn.Task;
        }

        // Each turn task is only ever completed, never faulted, so a failed earlier flow still
        // lets this one proceed.
        await previousFlow;

        try
        {
            // An admitted flow runs to completion and is never cancelled from here.
            await flow(CancellationToken.None);
        }
        finally
        {
            turn.TrySetResult();
        }
    }

    /// <summary>Applies the global power pacing window; only the caller's provisional phase may cancel it.</summary>
    internal async Task SendAsync(Func<Task> send, CancellationToken cancellationToken)
    {
        if (_lastPowerCommandTimestamp is { } last)
        {
            // With the 200 ms interval and 150 ms elapsed since the last send, this waits the
            // remaining 50 ms.
            var remaining = PowerCommandInterval - TimeProvider.GetElapsedTime(last);
            if (remaining > TimeSpan.Zero)
            {
                await Delay(remaining, cancellationToken);
            }
        }

        await send();
        // Stamped after the send finishes, so spacing is measured from completion, and a send that
        // throws leaves the previous stamp unchanged.
        _lastPowerCommandTimestamp = TimeProvider.GetTimestamp();
    }
}
