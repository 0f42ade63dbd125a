using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.DeviceNotify.Info;
using Microsoft.Extensions.Logging;
using SimOs.Core;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.ViewModels;
using SimOs.Shared.Devices;
using SimOs.Values;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Device adapter for IXTADOR simOS USB devices (GT-MAX32, Hyper P1, X-29, etc.).
/// </summary>
public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase, IUsbDeviceAdapter, INotifyPropertyChanged, IDisposable,
    IUltraLinkStateSource, IInputModeStateSource, IRuntimeClutchSettingsAdapter, ILaunchGuardDevice,
    IOnWheelConfigurationWatch, IWheelTypeSwitchTarget, IEepromReadTransport, IEncoderPulseSource, IAnalogTransport
{
    #region Public Methods

    /// <summary>
    /// Processes a response received from the device.
    /// </summary>
    /// <param name="data">The raw response data.</param>
    internal async Task ProcessResponse(byte[] data, UltraLinkSession? expectedSession = null, long? expectedStateRevision = null, CancellationToken cancellationToken = default)
    {
        // Complete any pending SendSettingJsonAsync BEFORE try, so SendSettingJsonException (the
        // firmware's rejection of the optimistic wheel-value write) is delivered to the caller -
        // logged and rethrown inside the try block would otherwise leave the caller hanging until
        // SettingsSaveTimeout.
        CompletePendingClutchSettingWrite(data);
        CompletePendingSettingWrite(data);
        // Every frame EXCEPT the IXTADOR-CC ack/reply itself resolves the next queued command: the CC
        // always returns to idle before generating a reply, and completes the in-band CDC write
        // handshake after a fresh I2C read (stress-confirmed; see
        // TryNotifyIxtadorCcReplyConsumed), so there is never an un-turned-around CC reply left to
        // collide with a subsequent host transfer. That turnaround IS the pacing rule - no
        // inter-command delay.
        if (data.Length > 1 && data[1] != 0x60)
            TryNotifyIxtadorCcReplyConsumed(data[1]);

        try
        {
            // Indexing data[1] with a frame shorter than 2 bytes throws here. The catch below logs
            // that as a processing failure instead of passing it on.
            switch (data[1])
            {
                case 0xA4: // Transaction-status report (unsolicited firmware notifications)
                    HandleTransactionReport(data, expectedSession);
                    break;
                case 0xA3: // Protocol version / capability negotiation reply
                    HandleProtocolCapsResponse(data);
                    break;
                case 0xE1: // On-wheel EEPROM block read reply
                    HandleEepromReadResponse(data);
                    break;
                case 0xE5 or 0xE6 or 0xE7 or 0xE8: // Analog reply (snapshot / config / raw / health)
                    HandleAnalogReply(data);
                    break;
                case 0x81:
                    // Parameter initialisation runs outside this call, so a reply it provokes can
                    // come back through this method before the current call returns. An exception
                    // it throws is not caught by the handler below.
                    if (ApplyFirmwareVersionResponse(data))
                        Task.Run(async () => await InitializeDeviceParametersAsync());
                    break;
                case 0x80:
                    // A captured SimOS Generic advertises its donor wheel over SimOS's own protocol
                    // (off-profile until the follow-up), so this reply could reaffirm IXTADOR CC's
                    // profile-6 (Artemis) lie. The generic identity is final here; the report is
                    // honest but acting on it is not.
                    if (IsGenericDevice)
                    {
                        Logger.LogInformation("Generic device reports wheel profile {Profile}; keeping the generic identity", data[2]);
                        break;
                    }
                    var wheel = Constants.FindWheelById(data[2]);
                    if (wheel == null)
                    {
                        // An unknown id only changes the version text. Name, images, encoder count
                        // and LED visibility keep their earlier values.
                        WheelVersion = "Unknown";
                        Logger.LogInformation("Device hardware version {Version}", WheelVersion);
                        break;
                    }
                    SetCatalogWheel(wheel);
                    // The displayed fields are filled only when SetCatalogWheel leaves Wheel set.
                    // If it does not, only the current WheelVersion is logged.
                    if (Wheel == null)
                    {
                        Logger.LogInformation("Device hardware version {Version}", WheelVersion);
                    }
                    else
                    {
                        WheelVersion = wheel.Value.Name;
                        // A catalog entry without a wheel type gives the enum's default value, and
                        // one without an encoder count gives 0.
                        WheelType = wheel.Value.WheelType.GetValueOrDefault();
                        DeviceViewModel.Name = WheelVersion;
                        DeviceViewModel.Source = ApplicationCore.GetImageResource(Wheel.Value.ImageSource);
                        DeviceViewModel.Logo = ApplicationCore.GetImageResource(Wheel.Value.NameImageSource);
                        DeviceViewModel.LogoHeight = Wheel.Value.Height;
                        LedBrightnessIsVisible = wheel.Value.WheelType != WheelType.GxlV1;
                        EncoderCount = (byte)wheel.Value.EncoderCount.GetValueOrDefault();
                        Logger.LogInformation("Device hardware version {Version}", WheelVersion);
                    }
                    break;
                case 0x85: // Clutch Mode
                    //forza = 0
                    //forza ap32 = 1
                    //pc = 4
                    //ps4 = 3
                    //ps5 = 5
                    //PS3 = 6 5k width
                    //PS2 = 7 10k width
                    var clutchMode = data[2] > 5 ? (byte)0x03 : data[2];
                    // Raw values above 5 and the value 2 both become 3, so the wheel's 6, 7 and 2
                    // show up in the app as mode 3.
                    clutchMode = clutchMode == 2 ? (byte)3 : clutchMode;
                    CurrentClutchMode = (ClutchMode)clutchMode;
                    Logger.LogDebug("Rec Clutch Mode from wheel - Clutch Mode - {ClutchMode}", CurrentClutchMode);
                    break;
                case 0x8C: // Master clutch
                    //use_both = 1
                    //clutch_0 = 2
                    //clutch_1 = 3
                    var MasterClutch = data[2];
                    // Only 1 or 2 are kept. A raw 0 is raised to 1 and anything above 2 becomes 1,
                    // so the app never shows the value 3.
                    MasterClutch = data[2] > 2 ? (byte)1 : Math.Clamp(MasterClutch, (byte)1, (byte)2);
                    this.MasterClutch = (Clutch)MasterClutch;
                    Logger.LogDebug("Rec Master Clutch from wheel - Master Clutch - {MasterClutch}", this.MasterClutch);
                    break;
                case 0x82: //Bite Point
                    var bitePointLeft = data[2];
                    var bitePointRight = data[3];
                    // The two bytes are read as whole and tenths, e.g. 42 and 7 give 42.7. The
                    // tenths byte is not limited to 0-9, so 42 and 15 give 43.5 before clamping to
                    // 0.1-99.9.
                    var bitePoint = (double)bitePointLeft + (bitePointRight / 10.0);
                    bitePoint = Math.Clamp(bitePoint, 0.1, 99.9);
                    BitePoint = bitePoint;
                    Logger.LogDebug("Rec Bite point from wheel - Bite Point - {BitePoint}", BitePoint);
                    break;
                case 0x87: //CL2 Deadzone
                    Clutch2DzMin = data[2];
                    Clutch2DzMax = data[3];
                    Logger.LogDebug("Rec Clutch 0 DZ from wheel - Min/Max - {ClMin}/{ClMax}", Clutch2DzMin, Clutch2DzMax);
                    break;
                case 0x89: //CL1 Deadzone
                    Clutch1DzMin = data[2];
                    Clutch1DzMax = data[3];
                    Logger.LogDebug("Rec Clutch 1 DZ from wheel - Min/Max - {ClMin}/{ClMax}", Clutch1DzMin, Clutch1DzMax);
                    break;
                case 0x8F: //All Deadzone
                    Clutch2DzMin = data[2];
                    Clutch2DzMax = data[3];
                    Clutch1DzMin = data[4];
                    Clutch1DzMax = data[5];

                    Logger.LogDebug(
                        "Rec All Clutch DZ from wheel - Clutch 0 Min/Max - {ClutchTwoMin}/{ClutchTwoMax} - Clutch 1 Min/Max - {ClutchMin}/{ClutchMax}",
                        Clutch2DzMin, Clutch2DzMax, Clutch1DzMin, Clutch1DzMax);
                    break;
                case 0X92:
                    var EncPulseWidth = data[2];
                    // Pulse width is kept within 0x10-0xFA. A raw 0x05 is stored as 0x10.
                    EncPulseWidth = (byte)Math.Clamp(EncPulseWidth, (byte)0x10, (byte)0xFA);
                    PulseWidth = EncPulseWidth;
                    Logger.LogDebug("Rec Encoder Pulse Width point from wheel - Pulse Width - {EncPulseWidth}", PulseWidth);
                    break;
                case 0x90: //public_encoder_push_buttons
                    //0 0b00000000, //Modes 0,1
                    //1 0b00010000, //Modes 2,3
                    //2 0b00100000, //Modes 4,5

                    var raw = data[2];
                    // Valid mode bytes are 0x00-0x1F. Anything above that is treated as unset and
                    // replaced by 0x00, both here and on the wheel.
                    bool outOfRange = raw > 0x1F;

                    EncoderPushButtonActivationMode = outOfRange ? (byte)0x00 : raw;

                    if (outOfRange)
                    {
                        // Out-of-range (>0x1F) means no valid mode yet: write the default back to
                        // the wheel. Guarded so only one such write is in flight at a time.
                        if (Interlocked.CompareExchange(ref _encoderModeDefaultWriteActive, 1, 0) == 0)
                        {
                            // Guarded so a throw (for example, a stale cancellation triggered
                            // by server shutdown) always clears the flag; otherwise the default
                            // can be suppressed until disconnect.
                            try
                            {
                                // The reply to this write comes back through this method. The flag
                                // stops a wheel that keeps reporting an out-of-range value from
                                // stacking up concurrent default writes.
                                await SetEncoderModeAsync(EncoderPushButtonActivationMode).ConfigureAwait(false);
                            }
                            finally
                            {
                                Volatile.Write(ref _encoderModeDefaultWriteActive, 0);
                            }
                        }
                    }
                    else
                    {
                        // The value is passed as an 8-digit binary string, so the {EncModes:X8}
                        // format has no effect on it.
                        Logger.LogDebug("Rec Encoder Modes point from wheel - Raw Encoder modes - {EncModes:X8}", Convert.ToString(EncoderPushButtonActivationMode, 2).PadLeft(8, '0'));
                    }

                    break;
                case 0x72:
                    // Frames shorter than 26 bytes cannot hold the 24-byte serial at offset 2.
                    // They are ignored, and any pending body-serial read is left waiting.
                    if (data.Length >= 26)
                    {
                        BodySerial = WheelBodySerial.Decode(data.AsSpan(2, 24));
                        // Wake a pending body-serial read waiting on exactly this frame.
                        Interlocked.Exchange(ref _bodySerialReadCompletion, null)?.TrySetResult();
                    }

                    break;
                //B0 All Lighting adjustment
                case 0xB0: //Global LED brightness
                    (var lerpResult, var isExact) = ClampToNearest(data[2]);
                    CurrentLedBrightness = (LedBrightness)lerpResult;
                    // A value that had to be moved to the nearest step is written back to the
                    // wheel. A raw value that matches a brightness step exactly is only logged.
                    if (!isExact)
                        await SetLedBrightnessAsync(CurrentLedBrightness).ConfigureAwait(false);
                    else
                        Logger.LogDebug("Rec LED Brightness from wheel - {Brightness}", CurrentLedBrightness.ToDisplay());
                    break;
                case 0xB2:
                    // Receiving any animation reply is what marks animation as supported. Nothing
                    // on this path ever clears the flag.
                    LedAnimationSupported = true;
                    LedAnimationRed = data[2];
                    LedAnimationGreen = data[3];
                    LedAnimationBlue = data[4];
                    Logger.LogDebug("Rec LED Animation Color from wheel - ({Red},{Green},{Blue})", LedAnimationRed, LedAnimationGreen, LedAnimationBlue);
                    break;
                case 0xB5:
                    LedAnimationSupported = true;
                    LedAnimationEnabled = data[2] != 0;
                    Logger.LogDebug("Rec LED Animation Enabled from wheel - {Enabled}", LedAnimationEnabled);
                    break;
                case 0xB7: // Firmware-authoritative LED source mode (0=device,1=wheel,2=api)
                    // Out-of-range values keep the previous mode, but the waiter is still
                    // completed with that previous mode.
                    if (data[2] <= 2)
                        LedSourceMode = (LedSourceMode)data[2];
                    Logger.LogDebug("Rec LED source mode from wheel - {Mode}", LedSourceMode);
                    Interlocked.Exchange(ref _ledSourceModeReply, null)?.TrySetResult(LedSourceMode);
                    break;
                case 0xB9: // Firmware-authoritative active LED source (2=api,3=wheel,1=pc)
                    // Values above 3 keep the previous active source.
                    if (data[2] <= 3)
                        LedActiveSource = (LedActiveSource)data[2];
                    Logger.LogDebug("Rec LED active source from wheel - {Source}", LedActiveSource);
                    break;
                case 0xBD:
                case 0xBE:
                case 0xBF:
                    CompleteFirmwareIdleAnimationCommand(data);
                    break;
                case 0xC0: // Settings snapshot fragment
                    {
                        var fragmentNumber = data[2];
                        var totalFragments = data[3];
                        // The total size is a little-endian 16-bit value at bytes 4-5. For
                        // example, 0x30 and 0x01 give 304.
                        var totalSize = (int)(data[4] | (data[5] << 8));

                        if (fragmentNumber == 0)
                        {
                            // Start of new message - allocate buffer.
                            _settingsReassemblyBuffer = new byte[totalSize];
                            // Every non-first fragment is copied at fragmentNumber *
                            // SettingsFragmentChunkSize, so a fragment arriving without its
                            // fragment 0 lands in the buffer of the earlier message or is dropped
                            // when no buffer exists.
                            _settingsReceivedFragmentCount = 0;
                        }

                        if (_settingsReassemblyBuffer is not null)
                        {
                            // The offset comes from the fragment number alone, so fragments may
                            // arrive out of order. With a chunk size of 58 and a total of 130
                            // bytes, fragment 2 starts at 116 and copies only the last 14 bytes.
                            var offset = fragmentNumber * SettingsFragmentChunkSize;
                            var bytesToRead = Math.Min(totalSize - offset, SettingsFragmentChunkSize);
                            Array.Copy(data, 6, _settingsReassemblyBuffer, offset, bytesToRead);
                            _settingsReceivedFragmentCount++;

                            Logger.LogDebug("Rec settings fragment {Fragment}/{Total} ({Bytes} bytes)",
                                fragmentNumber + 1, totalFragments, bytesToRead);

                            // Check if we have all fragments.
                            if (_settingsReceivedFragmentCount >= totalFragments)
                            {
                                // Deserialize the assembled settings.
                                var settings = StructHelper.GetStruct<SimOs.Models.Data.EepromSettings>(_settingsReassemblyBuffer, 0);
                                // The buffer is cleared before validation, so an invalid snapshot
                                // is dropped and the next message has to start again at fragment
                                // 0.
                                _settingsReassemblyBuffer = null;

                                if (settings.IsValid)
                                {
                                    // Apply settings to device view model.
                                    ApplyEepromSettings(settings);

                                    // Wake any caller waiting for the snapshot.
                                    _settingsCompletionSource?.TrySetResult(settings);
                                }
                                else
                                {
                                    Logger.LogWarning("Received settings with invalid magic: 0x{Magic:X2}", settings.Magic);
                                }
                            }
                        }

                        break;
                    }
                case 0x94:
                    await HandleUltralinkStatusResponseAsync(data, expectedSession, expectedStateRevision).ConfigureAwait(false);
                    break;
                case 0x9A:
                    HandleButtonModesResponse(data);
                    break;
                case 0x96:
                    await HandleUltralinkConfigResponseAsync(data, null, cancellationToken).ConfigureAwait(false);
                    break;
                case 0x9F: // Activation-capture terminal result
                    HandleUltraLinkCaptureResponse(data);
                    break;
                case 0x9E: // Wheel settings snapshot
                    await HandleWheelSettingsSnapshotResponseAsync(data, expectedSession)
                        .ConfigureAwait(false);
                    break;
                case 0xA2:
                    CompleteCurrentProfileWrite(data);
                    break;
                case 0x97: // Enable refused
                    HandleUltralinkWriteReply(data, 0x97);
                    break;
                case 0x95: // Disable/save refused (wheel aborted the disarm - NOT disarmed)
                    HandleUltralinkWriteReply(data, 0x95);
                    break;
                case 0x9B: // Firmware-initiated button-mode notification
                    HandleButtonModesResponse(data);
                    break;
                case 0xA7: // Power estimate report
                    HandlePowerEstimateResponse(data);
                    break;
                case 0xA8: // Power calibration report
                    HandlePowerCalibrationResponse(data);
                    break;
                case 0xAB: // Power limit control result
                    HandlePowerLimitResponse(data);
                    break;
                case 0xAA: // Power test pattern result
                    HandlePowerTestPatternResponse(data);
                    break;
                case 0xA9: // Unsupported revision rejection
                    HandlePowerRejection(data, 0xA9);
                    break;
                case 0xAC: // Malformed command rejection
                    HandlePowerRejection(data, 0xAC);
                    break;
                case 0xD6: // Watchdog diagnostic response (retained capture format)
                    HandleDiagnosticWatchdogResponse(data);
                    break;
                case 0xD7: // Crash/reset-cause snapshot (retained capture format)
                    HandleDiagnosticCrashResponse(data);
                    break;
                case 0xD4: // LED diagnostic response
                    HandleDiagnosticLedResponse(data);
                    break;
                case 0xD5: // Stack canary diagnostic response
                    HandleDiagnosticStackResponse(data);
                    break;
                case 0xD1: // Firmware telemetry: poll/reset timing
                    HandleDiagnosticTimingResponse(data);
                    break;
                case 0xD2: // Firmware telemetry: i2c bus outcome counters
                    HandleDiagnosticI2cResponse(data);
                    break;
                case 0xD3: // Firmware telemetry: usb delivery counters
                    HandleDiagnosticUsbResponse(data);
                    break;
                case 0x98: // IO health counters
                    HandleIoHealthResponse(data);
                    break;
                case 0x99: // Button-modes debug counters
                    HandleButtonDebugResponse(data);
                    break;
                case 0xD9: // Lifecycle health report frame
                    HandleHealthReportFrame(data);
                    break;
                case 0xDB: // Raw input activity
                    HandleRawInputFrame(data);
                    break;
                case 0x60: //IXTADOR CC reply
                    LogReader.ProcessPacket(data);
                    break;
            }
        }
        catch (Exception ex) { Logger.LogError("Failed to process device response ({Len} bytes: {Hex}): {Message}", data.Length, Convert.ToHexString(data), ex.Message); }
    }

    #endregion

    /// <summary>
    /// Handles an UltraLink configuration reply. An armed wheel is auto-disabled when the
    /// device supports it; otherwise the reported configuration is stored.
    /// </summary>
    private async Task HandleUltralinkConfigResponseAsync(byte[] data, TimeSpan? noticeDelay = null, CancellationToken cancellationToken = default)
    {
        // The armed check comes before parsing, so an armed wheel on a device that can
        // auto-disable is never stored as the current configuration.
        var armed = IsUltralinkArmed(data);
        if (armed && HasCapability<UltraLinkAutoDisableCapability>())
        {
            await AutoDisableUltralinkAsync(data, noticeDelay, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (UltralinkProtocol.TryParseConfigResponse(data, out var config))
        {
            UltralinkConfig = config;
            // The revision counts every configuration that parses, even if it equals the one
            // already stored, so watchers can tell that a reply arrived.
            UltralinkConfigResponseRevision++;
            Logger.LogInformation(
                "Rec UltraLink config from wheel - master={Master}, mask=0x{Mask:X2}, encoders={Encoders}, slots={Slots}, budget={Used}/{Budget}, rebootRequired={RebootRequired}",
                config.MasterEnabled ? 1 : 0, config.EnabledMask, config.PhysicalEncoderCount, config.SlotCount,
                config.ButtonsUsed, config.ButtonBudget, config.RebootRequired);
            AnnounceDisarmRestartWhenReported(config);
            return;
        }

        // A configuration that does not parse is only logged when it has at least 5 bytes. The
        // stored configuration and revision stay as they were.
        if (data.Length >= 5)
            Logger.LogDebug("Rec UltraLink config from wheel - master={Master}, mask=0x{Mask:X2}, armed={Armed}", data[2], data[4], armed);
    }
}
