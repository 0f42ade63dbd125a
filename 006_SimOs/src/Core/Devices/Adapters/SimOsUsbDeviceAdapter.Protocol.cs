/*
 * Handles the USB transport side of the wheel adapter: a firmware-version handshake, a negotiation
 * that picks the legacy or vNext protocol, request/reply pairing for protocol caps, EEPROM reads
 * and analog commands, and vNext reads and durable setting writes. Each request method stores a
 * TaskCompletionSource in a shared field before it writes its packet. The matching Handle method
 * completes that source when the report comes in, and the requester clears the field only if it
 * still holds its own source. NegotiateIxtadorCcProtocolAsync relies on
 * ApplyFirmwareVersionResponse to signal _firmwareVersionObserved; without that signal it waits up
 * to DefaultSnapshotReplyTimeout. Durable writes that get a Conflict status apply the receipt and
 * retry once.
 */
using Microsoft.Extensions.Logging;
using SimOs.Core;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.BrabeTec;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Core.Devices.State;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands;
using SimOs.Models.Enums;
using SimOs.Services;
using SimOs.Shared.Devices;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media.TextFormatting;
using Wpf.Ui.Controls;

namespace SimOs.Core.Devices.Adapters
{
    /// <summary>
    /// The IXTADOR CC hardware family: the wheels SimOS talks to over USB.
    ///
    /// This partial holds the transport and lifecycle surface: firmware-version handshake,
    /// vNext protocol negotiation and transaction handling, the runtime clutch/bite settings,
    /// LED source arbitration, and the side-channel transports (EEPROM reads, analog
    /// capture/stream).
    /// </summary>
    public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase, IUltraLinkStateSource, IInputModeStateSource, IRuntimeClutchSettingsAdapter, ILaunchGuardDevice, IOnWheelConfigurationWatch, IWheelTypeSwitchTarget, IEepromReadTransport, IEncoderPulseSource, IAnalogTransport
    {
        /// <summary>
        /// jnw through jou are the backing fields of the properties below, and each property setter
        /// writes its field through SetProperty.
        /// </summary>
        private byte jnw;
        private byte jnx;
        private LedSourceMode jny;
        private LedActiveSource jnz;
        private bool joa;
        private UltralinkConfig? joc;
        private long jod;
        private UltraLinkCaptureSnapshot? joe;
        private PowerEstimateSnapshot? jof;
        private DateTime? jog;
        private PowerCalibration? joh;
        private IReadOnlyList<ButtonModeSetting>? joi;
        private bool joj;
        private bool jok;
        private bool jol;
        private DateTimeOffset? jom;
        private PowerLimit? jon;
        private DateTime? joo;
        private IProgress<ProgressReport>? jop;
        private SimOsDeviceInteractionService? joq;
        private IAppDialogService? jor;
        private SimOsFirmwareUpdateManager? jos;
        private string? jot;
        private bool jou;

        public byte LedAnimationGreen
        {
            get => jnw;
            set => SetProperty(ref jnw, value);
        }

        public byte LedAnimationBlue
        {
            get => jnx;
            set => SetProperty(ref jnx, value);
        }

        public LedSourceMode LedSourceMode
        {
            get => jny;
            private set => SetProperty(ref jny, value);
        }

        public LedActiveSource LedActiveSource
        {
            get => jnz;
            private set => SetProperty(ref jnz, value);
        }

        public bool IsUpdateAvailable
        {
            get => joa;
            private set => SetProperty(ref joa, value);
        }

        public UltralinkConfig UltralinkConfig
        {
            get => joc;
            private set => SetProperty(ref joc, value);
        }

        public long UltralinkConfigResponseRevision
        {
            get => jod;
            private set => SetProperty(ref jod, value);
        }

        /// <summary>
        /// Has no backing field: it reads the current _wheelSnapshotState reference with
        /// Volatile.Read, so all snapshot-derived properties below read from one published state
        /// object.
        /// </summary>
        public UltralinkStatus UltralinkStatus => Volatile.Read(ref _wheelSnapshotState).UltraLinkStatus;

        public UltraLinkCaptureSnapshot UltraLinkCapture
        {
            get => joe;
            private set => SetProperty(ref joe, value);
        }

        public PowerEstimateSnapshot PowerEstimate
        {
            get => jof;
            private set => SetProperty(ref jof, value);
        }

        public DateTime? PowerEstimateUpdatedUtc
        {
            get => jog;
            private set => SetProperty(ref jog, value);
        }

        public PowerCalibration PowerCalibration
        {
            get => joh;
            private set => SetProperty(ref joh, value);
        }

        public WheelSettingsSnapshot WheelSettingsSnapshot => Volatile.Read(ref _wheelSnapshotState).Snapshot;

        public IReadOnlyList<ButtonModeSetting> ButtonModeSettings
        {
            get => joi;
            private set => SetProperty(ref joi, value);
        }

        public byte? WheelSettingsSnapshotStatusCode => Volatile.Read(ref _wheelSnapshotState).StatusCode;

        public bool ClutchModeIsRuntimeOverride
        {
            get => Volatile.Read(ref _wheelSnapshotState).ClutchModeIsRuntimeOverride;
            // Passes its value in the first slot and null in the second;
            // BitePointIsRuntimeOverride does the reverse, so each setter writes only its own flag
            // through SetSnapshotOverrideState.
            private set => SetSnapshotOverrideState(value, null);
        }

        public bool BitePointIsRuntimeOverride
        {
            get => Volatile.Read(ref _wheelSnapshotState).BitePointIsRuntimeOverride;
            private set => SetSnapshotOverrideState(null, value);
        }

        public DateTimeOffset? WheelSettingsSnapshotUpdatedUtc => Volatile.Read(ref _wheelSnapshotState).UpdatedUtc;

        public bool LaunchGuardEnabled
        {
            get => joj;
            set => SetProperty(ref joj, value);
        }

        public int LaunchGuardSpeedKmh
        {
            get => _launchGuardSpeedKmh;
            // Stored values stay between 5 and MaximumLaunchGuardSpeedKmh. For example, 2 is
            // stored as 5, and anything above the maximum is stored as the maximum. Math.Clamp
            // throws if that maximum is below 5.
            set => SetProperty(ref _launchGuardSpeedKmh, Math.Clamp(value, 5, MaximumLaunchGuardSpeedKmh));
        }

        public bool IsLaunchGuardEngaged
        {
            get => jok;
            private set => SetProperty(ref jok, value);
        }

        public bool IsOnWheelConfigurationActive
        {
            get => jol;
            private set => SetProperty(ref jol, value);
        }

        /// <summary>
        /// True only when a snapshot exists, CurrentClutchMode has a value, and the snapshot age
        /// measured with _timeProvider is no more than EffectiveClutchSnapshotMaxAge. For example,
        /// with a 5 s limit, a snapshot updated 6 s ago makes this false.
        /// </summary>
        public bool HasEffectiveClutchState =>
            WheelSettingsSnapshot is not null
            && CurrentClutchMode.HasValue
            && WheelSettingsSnapshotUpdatedUtc is { } updatedUtc
            && _timeProvider.GetUtcNow() - updatedUtc <= EffectiveClutchSnapshotMaxAge;

        public ClutchMode? EffectiveClutchSnapshotMode => WheelSettingsSnapshot?.ClutchMode;

        public DateTimeOffset? LaunchGuardForcedUntilUtc
        {
            get => jom;
            private set => SetProperty(ref jom, value);
        }

        /// <summary>
        /// Explicit interface setters let ILaunchGuardDevice callers set these two values while the
        /// public setters stay private.
        /// </summary>
        bool ILaunchGuardDevice.IsLaunchGuardEngaged
        {
            set => IsLaunchGuardEngaged = value;
        }

        DateTimeOffset? ILaunchGuardDevice.LaunchGuardForcedUntilUtc
        {
            set => LaunchGuardForcedUntilUtc = value;
        }

        public Task<bool> ForceLaunchGuardButtonModeAsync()
        {
            // With no launch-guard presenter, the call completes with false instead of returning a
            // null task.
            return _launchGuardPresenter?.ForceButtonModeAsync(LaunchGuardForceDuration) ?? Task.FromResult(false);
        }

        public Task StopLaunchGuardForceAsync()
        {
            return _launchGuardPresenter?.StopForceAsync() ?? Task.CompletedTask;
        }

        public PowerLimit PowerLimit
        {
            get => jon;
            private set => SetProperty(ref jon, value);
        }

        public DateTime? LastChecked
        {
            get => joo;
            private set => SetProperty(ref joo, value);
        }

        public IProgress<ProgressReport> Progress
        {
            get => jop;
            set => SetProperty(ref jop, value);
        }

        public SimOsDeviceInteractionService DeviceInteractionService
        {
            get => joq;
            set => SetProperty(ref joq, value);
        }

        public IAppDialogService AppDialogService
        {
            get => jor;
            set => SetProperty(ref jor, value);
        }

        public SimOsFirmwareUpdateManager SimOsFirmwareUpdateManager
        {
            get => jos;
            set => SetProperty(ref jos, value);
        }

        public string WheelNameImageSource
        {
            get => jot;
            set => SetProperty(ref jot, value);
        }

        public bool LedBrightnessIsVisible
        {
            get => jou;
            set => SetProperty(ref jou, value);
        }

        /// <summary>
        /// Computed from CurrentLedBrightness and the limits, so it has no setter of its own; the
        /// override below raises its change notification when the limits change.
        /// </summary>
        public bool IsHighPowerDraw => LedBrightnessLimits.ReachesHighPowerDraw(CurrentLedBrightness);

        protected override void OnLedBrightnessLimitsChanged()
        {
            OnPropertyChanged(nameof(IsHighPowerDraw));
        }

        /// <summary>
        /// Sends BasicCommand(129) and returns without waiting for the reply. The version arrives
        /// later through ApplyFirmwareVersionResponse. With no connected device it does nothing,
        /// and a failed write is only logged.
        /// </summary>
        public async Task GetFwVersionAsync()
        {
            IUsbDeviceApi device = Device;
            if (device == null || !device.IsConnected)
            {
                return;
            }

            Logger.LogDebug("Getting FWVersion from wheel");
            UsbCommandResult result = await WriteAsync(StructHelper.GetBytes(new BasicCommand(129)), true, CancellationToken.None).ConfigureAwait(false);
            if (!result.Success)
            {
                Logger.LogDebug(result.Message ?? string.Empty);
            }
        }

        public override async Task RefreshFirmwareVersionAsync(CancellationToken cancellationToken = default)
        {
            await GetFwVersionAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns false when the version cannot be read, and true after it sets FirmwareVersion
        /// and releases any waiter.
        /// </summary>
        internal bool ApplyFirmwareVersionResponse(byte[] data)
        {
            // The three version parts are read from indexes 2 to 4, so a response needs at least 5
            // bytes.
            if (data.Length < 5)
            {
                Logger.LogWarning("Firmware version response too short to parse ({0} bytes)", data.Length);
                return false;
            }

            var version = new StringBuilder();
            // For example, data ending in 1, 4, 2 gives "1.4.2". FirmwareVersion is set here,
            // before any fourth part is added, so a sixth byte of 7 leaves FirmwareVersion at
            // "1.4.2" but makes ReferenceVersion 1.4.2.7.
            version.Append(data[2]).Append('.').Append(data[3]).Append('.').Append(data[4]);
            FirmwareVersion = version.ToString();
            if (data.Length >= 6)
            {
                version.Append('.').Append(data[5]);
            }

            if (this.SimOsFirmwareUpdateManager is not null)
            {
                this.SimOsFirmwareUpdateManager.ReferenceVersion = new Version(version.ToString());
            }

            Logger.LogInformation("Device firmware version {0}", FirmwareVersion);
            // Reapplies the catalog wheel's encoder order now that the firmware is known.
            // TrySetResult releases WaitForFirmwareVersionAsync and returns false instead of
            // throwing if an earlier response already completed the signal.
            ApplyEncoderOrder();
            _firmwareVersionObserved.TrySetResult();
            return true;
        }

        /// <summary>
        /// A null wheel clears Wheel directly. Otherwise Wheel is rebuilt from the stored catalog
        /// wheel by ApplyEncoderOrder.
        /// </summary>
        private void SetCatalogWheel(Wheel? wheel)
        {
            _catalogWheel = wheel;
            if (!wheel.HasValue)
            {
                Wheel = null;
                return;
            }

            ApplyEncoderOrder();
        }

        /// <summary>
        /// Sets Wheel to the catalog wheel, or to a copy with its encoder slots in label order when
        /// EncoderSlotsFollowLabels is true. It does nothing without a catalog wheel. It is called
        /// again after each event that can change the outcome: a firmware response, a catalog
        /// change, or new caps.
        /// </summary>
        private void ApplyEncoderOrder()
        {
            if (_catalogWheel is not { } catalogWheel)
            {
                return;
            }

            Wheel = EncoderSlotsFollowLabels ? catalogWheel.WithEncoderSlotsInLabelOrder() : catalogWheel;
        }

        /// <summary>
        /// Starts from legacy mode with no caps and an ended vNext session, so nothing from an
        /// earlier negotiation carries over.
        /// </summary>
        internal async Task NegotiateIxtadorCcProtocolAsync()
        {
            IxtadorCcProtocolMode = IxtadorCcProtocolMode.Legacy;
            VNextProtocolCaps = null;
            ApplyEncoderOrder();
            _vnextClient.EndSession();

            Version firmware = await WaitForFirmwareVersionAsync(DefaultSnapshotReplyTimeout).ConfigureAwait(false);
            // Unknown firmware, or firmware below VNextMinimumFirmware, stays on the legacy
            // protocol with no caps request.
            if (firmware is null || firmware < VNextMinimumFirmware)
            {
                Logger.LogDebug("IXTADOR CC protocol: legacy (firmware {0})", FirmwareVersion ?? "unknown");
                return;
            }

            // Tries discovery twice. A null result means the write failed or the reply timed out,
            // and it leads to the next attempt.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                VNextProtocolCaps caps = await RequestProtocolCapsAsync().ConfigureAwait(false);
                if (caps is null)
                {
                    continue;
                }

                VNextProtocolCaps = caps;
                ApplyEncoderOrder();
                // Caps that arrive but are not supported end negotiation at once, with no second
                // attempt, and set the app-update-required status.
                if (!caps.IsSupported)
                {
                    IxtadorCcProtocolMode = IxtadorCcProtocolMode.UnsupportedSchema;
                    SetAppUpdateRequiredStatus();
                    Logger.LogError("IXTADOR CC protocol: firmware {0} reports caps schema {1}, transaction protocol {2}, snapshot schema {3}; this app cannot operate the wheel until it is updated", FirmwareVersion, caps.CapsSchema, caps.TransactionProtocol, caps.SnapshotSchema);
                    return;
                }

                IxtadorCcProtocolMode = IxtadorCcProtocolMode.VNext;
                // The vNext session starts with the session id and settings revision from the
                // caps.
                _vnextClient.BeginSession(caps.SessionId, caps.SettingsRevision);
                string encoderSlotsInLabelOrder = caps.EncoderSlotsInLabelOrder?.ToString() ?? "not reported";
                Logger.LogInformation("IXTADOR CC protocol: vNext (firmware {0}, session 0x{1:X8}, settings revision {2}, encoder slots in label order {3})", FirmwareVersion, caps.SessionId, caps.SettingsRevision, encoderSlotsInLabelOrder);
                return;
            }

            // Reached only when both attempts got no caps. Firmware at or above the vNext floor
            // then ends as UnsupportedSchema, not Legacy, so no settings traffic runs on a
            // protocol the wheel may not speak.
            IxtadorCcProtocolMode = IxtadorCcProtocolMode.UnsupportedSchema;
            SetAppUpdateRequiredStatus();
            Logger.LogError("IXTADOR CC protocol: firmware {0} is at or above the vNext floor but did not answer protocol discovery; refusing settings traffic", FirmwareVersion);
        }

        /// <summary>
        /// Returns at once if FirmwareVersion already parses. Otherwise it waits for the signal,
        /// and a timeout gives null. The signal carries no value, so the string is parsed again
        /// afterwards; a string that does not parse also gives null.
        /// </summary>
        private async Task<Version> WaitForFirmwareVersionAsync(TimeSpan timeout)
        {
            if (Version.TryParse(FirmwareVersion, out Version version))
            {
                return version;
            }

            try
            {
                await _firmwareVersionObserved.Task.WaitAsync(timeout, _timeProvider).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return null;
            }

            return Version.TryParse(FirmwareVersion, out version) ? version : null;
        }

        private async Task<VNextProtocolCaps> RequestProtocolCapsAsync()
        {
            // The source is stored before the request is written, so a reply that comes back
            // quickly still finds it. RunContinuationsAsynchronously stops the report handler from
            // running this method's continuation inline when it completes the source.
            var completionSource = new TaskCompletionSource<VNextProtocolCaps>(TaskCreationOptions.RunContinuationsAsynchronously);
            _capsCompletionSource = completionSource;
            try
            {
                UsbCommandResult result = await WriteAsync(VNextProtocolCapsProtocol.BuildRequestPacket(), true, CancellationToken.None).ConfigureAwait(false);
                if (!result.Success)
                {
                    Logger.LogDebug(result.Message ?? string.Empty);
                    return null;
                }

                using (var cts = new CancellationTokenSource(DefaultSnapshotReplyTimeout, _timeProvider))
                {
                    // On timeout the source is canceled. Awaiting it then throws an
                    // OperationCanceledException, which the catch below turns into null.
                    cts.Token.Register(() => completionSource.TrySetCanceled());
                    return await completionSource.Task.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogDebug("Protocol discovery not answered (timed out)");
                return null;
            }
            finally
            {
                // Clears the shared field only if it still holds this call's source, so a later
                // request's source is never wiped.
                Interlocked.CompareExchange(ref _capsCompletionSource, null, completionSource);
            }
        }

        /// <summary>
        /// Needs more than 63 bytes, and passes the 63 bytes after byte 0 to the vNext client.
        /// </summary>
        internal void HandleTransactionReport(byte[] data, UltraLinkSession? expectedSession = null)
        {
            if (data.Length <= 63)
            {
                return;
            }

            UltraLinkSession? previousSession = _incomingVNextSession.Value;
            // The expected session is set only while OnTransactionReport runs, so code reached
            // from it can read that session. The finally block restores the previous value even if
            // parsing throws.
            _incomingVNextSession.Value = expectedSession;
            try
            {
                _vnextClient.OnTransactionReport(data.AsSpan(1, 63));
            }
            finally
            {
                _incomingVNextSession.Value = previousSession;
            }
        }

        /// <summary>
        /// Skips byte 0. A response that fails to parse, or one that arrives with no request
        /// pending, is dropped, and the requester then times out.
        /// </summary>
        internal void HandleProtocolCapsResponse(byte[] data)
        {
            if (data.Length > 1 && VNextProtocolCapsProtocol.TryParseResponse(data.AsSpan(1), out VNextProtocolCaps caps))
            {
                _capsCompletionSource?.TrySetResult(caps);
            }
        }

        public async Task<byte[]> RequestEepromReadAsync(byte[] payload, CancellationToken cancellationToken)
        {
            // Holding the lock keeps one EEPROM read, and so one completion source, in flight at a
            // time. The lock is taken before the try block, so a wait that is canceled never
            // reaches the Release call.
            await _eepromReadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            var completionSource = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _eepromReadCompletionSource = completionSource;
            try
            {
                // The payload is sent as command 225. A write failure, or a reply timeout, returns
                // null. Cancellation through the token is not caught and reaches the caller.
                UsbCommandResult result = await WriteAsync(SimOsCommandPacket.Build(225, payload), true, cancellationToken).ConfigureAwait(false);
                if (!result.Success)
                {
                    Logger.LogDebug(result.Message ?? string.Empty);
                    return null;
                }

                return await completionSource.Task.WaitAsync(DefaultSnapshotReplyTimeout, _timeProvider, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                Logger.LogDebug("EEPROM read not answered (timed out)");
                return null;
            }
            finally
            {
                Interlocked.CompareExchange(ref _eepromReadCompletionSource, null, completionSource);
                _eepromReadLock.Release();
            }
        }

        public event EventHandler<byte[]> AnalogStreamReportReceived;

        /// <summary>
        /// Both capability flags are false until negotiation has stored caps.
        /// </summary>
        public bool SupportsAnalogCapture => VNextProtocolCaps?.SupportsAnalogCapture ?? false;

        public bool SupportsAnalogStream => VNextProtocolCaps?.SupportsAnalogStream ?? false;

        public async Task<byte[]> RequestAnalogAsync(byte command, byte[] payload, CancellationToken cancellationToken)
        {
            await _analogRequestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            IUsbDeviceApi device = Device;
            // Device and ConnectionGeneration are captured here so that a reply arriving after a
            // reconnect or device swap is returned as null.
            int connectionGeneration = ConnectionGeneration;
            var completionSource = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stores the command so that HandleAnalogReply accepts only a report whose byte 1
            // echoes it. Replies to other analog commands are dropped.
            Volatile.Write(ref _analogReplyCommand, command);
            _analogReplyCompletionSource = completionSource;
            try
            {
                UsbCommandResult result = await WriteAsync(SimOsCommandPacket.Build(command, payload), true, cancellationToken).ConfigureAwait(false);
                if (!result.Success)
                {
                    Logger.LogDebug(result.Message ?? string.Empty);
                    return null;
                }

                byte[] reply = await completionSource.Task.WaitAsync(DefaultSnapshotReplyTimeout, _timeProvider, cancellationToken).ConfigureAwait(false);
                return ReferenceEquals(Device, device) && ConnectionGeneration == connectionGeneration ? reply : null;
            }
            catch (TimeoutException)
            {
                Logger.LogDebug("Analog command 0x{0:X2} not answered (timed out)", command);
                return null;
            }
            finally
            {
                Interlocked.CompareExchange(ref _analogReplyCompletionSource, null, completionSource);
                _analogRequestLock.Release();
            }
        }

        internal void HandleAnalogReply(byte[] data)
        {
            if (data.Length > 1 && data[1] == Volatile.Read(ref _analogReplyCommand))
            {
                _analogReplyCompletionSource?.TrySetResult(data);
            }
        }

        /// <summary>
        /// Completes the pending EEPROM read with the whole report, without any matching, and does
        /// nothing when no read is waiting.
        /// </summary>
        internal void HandleEepromReadResponse(byte[] data)
        {
            _eepromReadCompletionSource?.TrySetResult(data);
        }

        /// <summary>
        /// Throws before writing if the token is already canceled, and otherwise returns only
        /// whether the write succeeded.
        /// </summary>
        private async Task<bool> WriteVNextPacketAsync(byte[] packet, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            UsbCommandResult result = await WriteAsync(packet, true, cancellationToken).ConfigureAwait(false);
            return result.Success;
        }

        /// <summary>
        /// Sends a vNext read with an empty payload. An accepted reply is rebuilt into the legacy
        /// reply form by SynthesizeVNextReply and handled by ProcessResponse.
        /// </summary>
        private async Task<bool> ExecuteVNextGetAsync(byte command)
        {
            IUsbDeviceApi requestedDevice = Device;
            int connectionGeneration = ConnectionGeneration;
            UltraLinkSession session = CaptureUltraLinkSession();
            VNextTransactionResult result = await _vnextClient.ExecuteAsync(command, ReadOnlyMemory<byte>.Empty, CancellationToken.None).ConfigureAwait(false);

            // For command 148 the result is dropped if the device was swapped, the connection
            // generation moved on, or the UltraLink state revision changed while the read was in
            // flight. The check runs before the status check, so a stale Ok reply never reaches
            // ProcessResponse.
            if (command == 148
                && (!IsConnected
                    || !ReferenceEquals(Device, requestedDevice)
                    || ConnectionGeneration != connectionGeneration
                    || Interlocked.Read(ref _ultralinkStateRevision) != session.StateRevision))
            {
                return false;
            }

            // A null result means no answer. Any status other than Ok is treated as a refusal, so
            // the read returns false and is only logged.
            if (result is null || result.Status != VNextStatus.Ok)
            {
                Logger.LogDebug("vNext read 0x{0:X2} was refused ({1})", command, result?.Status);
                return false;
            }

            byte[] reply = SynthesizeVNextReply(command, result.Payload);
            // Only command 148 passes the captured state revision on to ProcessResponse; other
            // reads pass null.
            long? stateRevision = command == 148 ? session.StateRevision : null;
            await ProcessResponse(reply, session, stateRevision, CancellationToken.None).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Same write as the receipt variant, with the transaction result dropped.
        /// </summary>
        private async Task<UsbCommandResult> WriteVNextDurableSettingAsync(byte setCommand, ReadOnlyMemory<byte> payload)
        {
            return (await WriteVNextDurableSettingWithReceiptAsync(setCommand, payload).ConfigureAwait(false)).Item1;
        }

        private async Task<(UsbCommandResult, VNextTransactionResult)> WriteVNextDurableSettingWithReceiptAsync(byte setCommand, ReadOnlyMemory<byte> payload)
        {
            UltraLinkSession session = CaptureUltraLinkSession();
            long modeRevision = session.ModeRevision;
            VNextTransactionResult result = await _vnextClient.ExecuteAsync(setCommand, payload, CancellationToken.None).ConfigureAwait(false);
            // On Conflict the receipt is applied first. The session and mode revision are then
            // captured again and the write is retried once. A second Conflict falls through to the
            // general refusal at the end.
            if (result is not null && result.Status == VNextStatus.Conflict)
            {
                await ApplyVNextReceiptAsync(result, modeRevision, session).ConfigureAwait(false);
                session = CaptureUltraLinkSession();
                modeRevision = session.ModeRevision;
                result = await _vnextClient.ExecuteAsync(setCommand, payload, CancellationToken.None).ConfigureAwait(false);
            }

            if (result is null)
            {
                Logger.LogInformation("The wheel did not answer the {0} write", SettingFieldName(setCommand));
                return (UsbCommandResult.Fail("The wheel did not answer the settings write."), null);
            }

            switch (result.Status)
            {
                case VNextStatus.Ok:
                case VNextStatus.Verified:
                    // Applies the receipt against the mode revision captured before the write that
                    // succeeded, and clears the on-wheel configuration flag.
                    await ApplyVNextReceiptAsync(result, modeRevision, session).ConfigureAwait(false);
                    ClearOnWheelConfigurationActive();
                    return (UsbCommandResult.EmptySuccess(), result);

                // The Busy cases are checked in order. A command that on-wheel configuration owns
                // sets IsOnWheelConfigurationActive and returns the refusal message for that case.
                // Other durable-setting commands return the message for a busy settings store, and
                // any other Busy command falls to the general refusal below.
                case VNextStatus.Busy when IxtadorCcTransport.IsOnWheelConfigurationOwned(setCommand):
                    IsOnWheelConfigurationActive = true;
                    Logger.LogInformation("The wheel refused the {0} write ({1}): on-wheel configuration owns the setting", SettingFieldName(setCommand), result.Status);
                    return (UsbCommandResult.Fail(OnWheelConfigurationRefusalMessage), result);

                case VNextStatus.Busy when IxtadorCcTransport.IsDurableSettingWrite(setCommand):
                    Logger.LogInformation("The wheel refused the {0} write ({1}): on-wheel configuration may own the setting, or the settings store is unavailable", SettingFieldName(setCommand), result.Status);
                    return (UsbCommandResult.Fail(SettingsStoreBusyRefusalMessage), result);
            }

            Logger.LogInformation("The wheel refused the {0} write ({1})", SettingFieldName(setCommand), result.Status);
            return (UsbCommandResult.Fail($"The wheel refused the settings write ({result.Status})."), result);
        }
    }
}
