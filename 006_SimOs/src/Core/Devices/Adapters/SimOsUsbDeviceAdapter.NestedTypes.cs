/*
 * Keeps a count of open on-wheel configuration watch leases and runs one background polling loop
 * for as long as that count is above zero. WatchOnWheelConfiguration starts the loop when the
 * count goes from zero to one, and disposing the last lease cancels it. The loop shares its state
 * through one counter and one stored CancellationTokenSource, which are updated with Interlocked.
 * The nested records carry the state for snapshots, capabilities and pending setting writes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase, IUltraLinkStateSource, IInputModeStateSource, IRuntimeClutchSettingsAdapter, ILaunchGuardDevice, IOnWheelConfigurationWatch, IWheelTypeSwitchTarget, IEepromReadTransport, IEncoderPulseSource, IAnalogTransport
{
    internal readonly partial record struct UltraLinkSession;
    sealed record WheelSnapshotState(
        WheelSettingsSnapshot Snapshot,
        byte? StatusCode,
        DateTimeOffset? UpdatedUtc,
        UltralinkStatus UltraLinkStatus,
        bool ClutchModeIsRuntimeOverride,
        bool BitePointIsRuntimeOverride,
        long PublicationRevision);
    sealed class OnWheelConfigurationWatchLease : IDisposable
    {
        SimOsUsbDeviceAdapter _owner;
        int _disposed;

        public OnWheelConfigurationWatchLease(SimOsUsbDeviceAdapter owner) =>
            _owner = owner;

        public void Dispose()
        {
            // Swapping the flag makes Dispose idempotent. A second Dispose on the same lease would
            // otherwise decrement the shared count again and could stop polling that other holders
            // still rely on.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.ReleaseOnWheelConfigurationWatch();
            }
        }
    }
    readonly record struct WheelTypeCorrection(
        WheelType PreviousWheelType,
        WheelType CorrectedWheelType);
    sealed record FirmwareGatedCapability(
        Type CapabilityType,
        Func<SimOsUsbDeviceAdapter, bool> IsGranted,
        Func<IDeviceCapability> Create);
    readonly record struct PendingClutchSettingReply(
        IxtadorCcSetAttempt Attempt,
        byte[] Report);
    sealed record PendingClutchSettingWrite(
        byte SentCommand,
        byte SetCommand,
        byte PairedGetCommand,
        Func<byte[], bool> ConfirmsRequestedValue)
    {
        /// <summary>
        /// With RunContinuationsAsynchronously, the code awaiting this source does not run inline
        /// on the thread that completes it.
        /// </summary>
        public TaskCompletionSource<PendingClutchSettingReply> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    sealed partial record PendingSettingWrite(byte SetCommand, byte PairedGetCommand)
    {
        public TaskCompletionSource<IxtadorCcReply> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private int _onWheelConfigurationWatchCount;
    private CancellationTokenSource? _onWheelConfigurationPoll;

    /// <summary>
    /// While at least one lease is open, the UltraLink status is re-read every
    /// OnWheelConfigurationPollInterval and its config mode decides IsOnWheelConfigurationActive.
    /// </summary>
    public IDisposable WatchOnWheelConfiguration()
    {
        // Polling starts only on the change from zero to one watchers, and only when
        // ReportsOnWheelConfiguration is true. With two leases, for example, the count goes 1 then
        // 2, and only the first call starts a loop.
        if (Interlocked.Increment(ref _onWheelConfigurationWatchCount) == 1 && ReportsOnWheelConfiguration)
        {
            var poll = new CancellationTokenSource();
            // Any token source still stored is cancelled, so only the newest loop keeps running.
            Interlocked.Exchange(ref _onWheelConfigurationPoll, poll)?.Cancel();
            _ = PollOnWheelConfigurationAsync(poll.Token);
        }
        return new OnWheelConfigurationWatchLease(this);
    }

    private void ReleaseOnWheelConfigurationWatch()
    {
        // When the last lease is released, the source is cleared and cancelled, so a later first
        // watcher starts a new loop.
        if (Interlocked.Decrement(ref _onWheelConfigurationWatchCount) == 0)
            Interlocked.Exchange(ref _onWheelConfigurationPoll, null)?.Cancel();
    }

    private async Task PollOnWheelConfigurationAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await GetUltralinkStatusAsync().ConfigureAwait(false);
                // If ConfigMode is null, IsOnWheelConfigurationActive keeps its previous value.
                if (UltralinkStatus?.ConfigMode is { } configMode)
                    IsOnWheelConfigurationActive = configMode.IsActive;
                // Cancelling the token ends the wait early by throwing OperationCanceledException,
                // which is caught below so the loop ends quietly.
                await Task.Delay(OnWheelConfigurationPollInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
