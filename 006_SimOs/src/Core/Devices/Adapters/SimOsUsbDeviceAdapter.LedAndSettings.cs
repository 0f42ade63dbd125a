/*
 * Handles the wheel's LED, idle-animation and settings traffic over two transports. When
 * UsesVNextProtocol is set, requests go through _vnextClient and replies are rebuilt in the legacy
 * shape. Otherwise a command is written with WriteAsync and the caller waits on a
 * TaskCompletionSource stored in a shared field, with a semaphore allowing one request in flight.
 * The bulk EEPROM settings and the settings snapshot are both turned into clamped adapter
 * properties, and the snapshot path can write corrected values back to the wheel.
 */
using Microsoft.Extensions.Logging;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands;
using SimOs.Models.Enums;
using SimOs.Values;
using System.Threading;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter
{
  /// <summary>
  /// Sends the configuration with 0xBE and waits for a 0xBD reply. Success requires that reply to
  /// parse as an applied response and report SpatialSupported as true.
  /// </summary>
  public async Task<UsbCommandResult> SetFirmwareIdleAnimationConfigurationAsync(
    FirmwareIdleAnimationConfiguration configuration,
    CancellationToken cancellationToken = default)
  {
    if (!configuration.IsValid)
      return UsbCommandResult.Fail("The firmware idle animation configuration is invalid.");
    if (Device is not { IsConnected: true })
      return UsbCommandResult.DeviceUnavailable();

    var command = StructHelper.GetBytes(new FirmwareIdleAnimationCommand(
      0xBE, configuration.Effect, configuration.ColorTheme,
      configuration.BrightnessStep));
    var result = await SendFirmwareIdleAnimationCommandAsync(
      command, 0xBD, cancellationToken).ConfigureAwait(false);
    if (!result.Success
        || result.Data == null
        || !FirmwareIdleAnimationConfiguration.TryParseAppliedResponse(
          result.Data, out var applied)
        || applied?.SpatialSupported != true)
    {
      // A transport failure such as a timeout is returned unchanged. A reply that succeeded but is
      // missing, unparseable or lacks spatial support is turned into a "did not confirm" failure.
      return result.Success
        ? UsbCommandResult.Fail(
          "The wheel did not confirm its firmware idle animation configuration.")
        : result;
    }
    return result;
  }

  /// <summary>
  /// Preview sends and expects the same byte, 0xBF, and only needs the reply to parse as a preview
  /// response. No spatial-support check applies.
  /// </summary>
  public async Task<UsbCommandResult> PreviewFirmwareIdleAnimationConfigurationAsync(
    FirmwareIdleAnimationConfiguration configuration,
    CancellationToken cancellationToken = default)
  {
    if (!configuration.IsValid)
      return UsbCommandResult.Fail("The firmware idle animation configuration is invalid.");
    if (Device is not { IsConnected: true })
      return UsbCommandResult.DeviceUnavailable();

    var command = StructHelper.GetBytes(new FirmwareIdleAnimationCommand(
      0xBF, configuration.Effect, configuration.ColorTheme,
      configuration.BrightnessStep));
    var result = await SendFirmwareIdleAnimationCommandAsync(
      command, 0xBF, cancellationToken).ConfigureAwait(false);
    return result.Success
      && result.Data != null
      && FirmwareIdleAnimationConfiguration.TryParsePreviewResponse(result.Data, out _)
      ? result
      : result.Success
        ? UsbCommandResult.Fail("The wheel did not confirm the firmware idle animation preview.")
        : result;
  }

  /// <summary>
  /// Routes to vNext, or runs the legacy write-then-wait exchange. That exchange is serialized by
  /// _firmwareIdleAnimationRequestLock, so only one expected command and completion source are
  /// published at a time.
  /// </summary>
  private async Task<UsbCommandResult> SendFirmwareIdleAnimationCommandAsync(
    byte[] body, byte expectedCommand, CancellationToken cancellationToken)
  {
    if (UsesVNextProtocol)
      return await SendFirmwareIdleAnimationVNextAsync(body, expectedCommand)
        .ConfigureAwait(false);

    await _firmwareIdleAnimationRequestLock.WaitAsync(cancellationToken)
      .ConfigureAwait(false);
    // RunContinuationsAsynchronously keeps the thread that completes the reply from running this
    // method's continuation inline.
    var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
    lock (_firmwareIdleAnimationGate)
    {
      // Both fields are set together under _firmwareIdleAnimationGate, so any reader holding the
      // gate sees a matching command byte and completion source.
      _firmwareIdleAnimationExpectedCommand = expectedCommand;
      _firmwareIdleAnimationCompletionSource = completion;
    }
    try
    {
      var result = await WriteAsync(body, true, cancellationToken).ConfigureAwait(false);
      // A failed write returns before waiting, and the finally block still clears the source and
      // releases the semaphore.
      if (!result.Success) return result;
      try
      {
        // The wait is bounded by FirmwareIdleReplyTimeout, measured through _timeProvider. Only
        // TimeoutException is caught, so cancellation propagates as OperationCanceledException
        // after the finally block runs.
        return UsbCommandResult.Ok(await completion.Task.WaitAsync(
          FirmwareIdleReplyTimeout, _timeProvider, cancellationToken)
          .ConfigureAwait(false));
      }
      catch (TimeoutException)
      {
        TryNotifyIxtadorCcReplyConsumed(expectedCommand);
        return UsbCommandResult.Timeout();
      }
    }
    finally
    {
      lock (_firmwareIdleAnimationGate)
      {
        // The field is cleared only if it still holds this request's source.
        if (ReferenceEquals(_firmwareIdleAnimationCompletionSource, completion))
          _firmwareIdleAnimationCompletionSource = null;
      }
      // Release happens after the field is cleared, so the next request cannot publish its source
      // before this one has been removed.
      _firmwareIdleAnimationRequestLock.Release();
    }
  }

  /// <summary>
  /// Maps a legacy-format body onto a vNext call and then rebuilds a reply in the legacy shape for
  /// the callers above. This path takes no request lock and no cancellation token.
  /// </summary>
  private async Task<UsbCommandResult> SendFirmwareIdleAnimationVNextAsync(
    byte[] body, byte expectedCommand)
  {
    // The command byte is read from offset 2 of the serialized body. 0xBD is a read, so it carries
    // no payload, and every other command gets a typed set payload.
    var command = body[2];
    var payload = command != 0xBD
      ? TypedSetPayload(command, body)
      : default(ReadOnlyMemory<byte>);
    // The session and its mode revision are captured before the call, so the receipt is applied
    // against the state that existed when the command was sent.
    var session = CaptureUltraLinkSession();
    var modeRevision = session.ModeRevision;

    var result = await _vnextClient.ExecuteAsync(command, payload).ConfigureAwait(false);
    // A null result is reported as a timeout. Any status other than Ok or Verified is reported as
    // a refusal that includes the status.
    if (result == null)
      return UsbCommandResult.Timeout();
    if (result.Status is not (VNextStatus.Ok or VNextStatus.Verified))
      return UsbCommandResult.Fail(
        $"The wheel refused the idle animation command ({result.Status}).");

    await ApplyVNextReceiptAsync(result, modeRevision, session).ConfigureAwait(false);
    if (command == 0xBD)
    {
      // For a read, the device payload itself becomes the synthesized reply.
      return UsbCommandResult.Ok(SynthesizeVNextReply(expectedCommand, result.Payload));
    }
    if (command == 0xBF)
    {
      // For a preview, the reply is a zero byte followed by body bytes 3 to 5.
      return UsbCommandResult.Ok(SynthesizeVNextReply(expectedCommand, new byte[]
      {
        0, body[3], body[4], body[5],
      }));
    }

    // For any other command, such as the 0xBE set, a follow-up 0xBD read supplies the reply. Only
    // an Ok status is used; Verified or a null result falls back to an empty payload.
    var previewState = await _vnextClient.ExecuteAsync(
      0xBD,
      default).ConfigureAwait(false);
    var previewPayload = previewState is { Status: VNextStatus.Ok }
      ? previewState.Payload
      : [];
    return UsbCommandResult.Ok(SynthesizeVNextReply(expectedCommand, previewPayload));
  }

  /// <summary>
  /// Sends only the query and returns no value. On the legacy path a failed write is just logged at
  /// debug level.
  /// </summary>
  public async Task GetLedAnimationColorAsync()
  {
    if (Device is not { IsConnected: true })
      return;
    if (UsesVNextProtocol)
    {
      await ExecuteVNextGetAsync(0xB2).ConfigureAwait(false);
      return;
    }
    Logger.LogDebug("Getting LED Animation Color from wheel");
    var result = await WriteAsync(
      StructHelper.GetBytes(new BasicCommand(0xB2)), true).ConfigureAwait(false);
    if (!result.Success)
      Logger.LogDebug(result.Message ?? string.Empty);
  }

  /// <summary>
  /// On vNext the colour is written as a durable 0xB3 setting of three bytes. Only after that
  /// succeeds is 0xB2 read back to refresh state.
  /// </summary>
  public async Task SetLedAnimationColorAsync(byte red, byte green, byte blue)
  {
    if (Device is not { IsConnected: true })
      return;
    Logger.LogDebug("Setting LED Animation Color=({0},{1},{2})", red, green, blue);
    if (UsesVNextProtocol)
    {
      var result = await WriteVNextDurableSettingAsync(
        0xB3,
        new[] { red, green, blue }).ConfigureAwait(false);
      if (result.Success)
        await ExecuteVNextGetAsync(0xB2).ConfigureAwait(false);
      return;
    }
    var result2 = await WriteAsync(
      StructHelper.GetBytes(new SetLedAnimationColorCommand(red, green, blue)), true).ConfigureAwait(false);
    if (!result2.Success)
      Logger.LogDebug(result2.Message ?? string.Empty);
  }

  /// <summary>
  /// Play has no read-back: the vNext result is ignored, and a legacy failure is only logged.
  /// </summary>
  public async Task PlayLedAnimationAsync()
  {
    if (Device is not { IsConnected: true })
      return;
    Logger.LogDebug("Playing LED Animation");
    if (UsesVNextProtocol)
    {
      await WriteVNextDurableSettingAsync(
        0xB4, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
      return;
    }
    var result = await WriteAsync(StructHelper.GetBytes(new BasicCommand(0xB4)), true).ConfigureAwait(false);
    if (!result.Success)
      Logger.LogDebug(result.Message ?? string.Empty);
  }

  public async Task GetLedAnimationEnabledAsync()
  {
    if (Device is not { IsConnected: true })
      return;
    if (UsesVNextProtocol)
    {
      await ExecuteVNextGetAsync(0xB5).ConfigureAwait(false);
      return;
    }
    Logger.LogDebug("Getting LED Animation Enabled from wheel");
    var result = await WriteAsync(
      StructHelper.GetBytes(new BasicCommand(0xB5)), true).ConfigureAwait(false);
    if (!result.Success)
      Logger.LogDebug(result.Message ?? string.Empty);
  }

  /// <summary>
  /// The flag travels as one byte, 1 or 0, and a successful vNext write is followed by a 0xB5
  /// read-back.
  /// </summary>
  public async Task SetLedAnimationEnabledAsync(bool enabled)
  {
    if (Device is not { IsConnected: true })
      return;
    Logger.LogDebug("Setting LED Animation Enabled={0}", enabled);
    if (UsesVNextProtocol)
    {
      var result = await WriteVNextDurableSettingAsync(
        0xB6,
        new[] { enabled ? (byte)1 : (byte)0 }).ConfigureAwait(false);
      if (result.Success)
        await ExecuteVNextGetAsync(0xB5).ConfigureAwait(false);
      return;
    }
    var result2 = await WriteAsync(
      StructHelper.GetBytes(new SetLedAnimationEnabledCommand(enabled)), true).ConfigureAwait(false);
    if (!result2.Success)
      Logger.LogDebug(result2.Message ?? string.Empty);
  }

  public async Task GetLedSourceModeAsync()
  {
    if (Device is not { IsConnected: true })
      return;
    if (UsesVNextProtocol)
    {
      await ExecuteVNextGetAsync(0xB7).ConfigureAwait(false);
      return;
    }
    Logger.LogDebug("Getting LED source mode from wheel");
    var result = await WriteAsync(
      StructHelper.GetBytes(new BasicCommand(0xB7)), true).ConfigureAwait(false);
    if (!result.Success)
      Logger.LogDebug(result.Message ?? string.Empty);
  }

  public async Task<LedSourceMode> ReadLedSourceModeAsync(CancellationToken cancellationToken)
  {
    // CompareExchange installs this source only if none is pending; otherwise the existing one is
    // reused. Concurrent callers therefore share one reply and one outcome.
    var reply = new TaskCompletionSource<LedSourceMode>(
      TaskCreationOptions.RunContinuationsAsynchronously);
    reply = Interlocked.CompareExchange(
      ref _ledSourceModeReply, reply, null) ?? reply;
    // If the device is disconnected, no query is sent, and the wait below is bounded only by the
    // cancellation token.
    await GetLedSourceModeAsync().ConfigureAwait(false);
    return await reply.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
  }

  public async Task SetLedSourceModeAsync(LedSourceMode mode)
  {
    // The local mode is stored before any connection check, so it changes even when nothing is
    // sent.
    LedSourceMode = mode;
    if (Device is { IsConnected: true })
    {
      Logger.LogDebug("Setting LED source mode to {0}", mode);
      if (UsesVNextProtocol)
      {
        // The vNext write uses 0xB8, and the read-back is 0xB9, the active source, rather than the
        // 0xB7 mode query.
        var result = await WriteVNextDurableSettingAsync(
          0xB8, new[] { (byte)mode }).ConfigureAwait(false);
        if (result.Success)
          await ExecuteVNextGetAsync(0xB9).ConfigureAwait(false);
      }
      else
      {
        var result = await WriteAsync(
          StructHelper.GetBytes(new SetLedSourceModeCommand(mode)), true).ConfigureAwait(false);
        if (!result.Success)
          Logger.LogDebug(result.Message ?? string.Empty);
      }
    }
    // Ownership is applied on every call, whether the device is connected and whether the write
    // succeeded or not.
    await ApplyLedSourceOwnershipAsync(mode).ConfigureAwait(false);
  }

  public async Task GetLedActiveSourceAsync()
  {
    if (Device is not { IsConnected: true })
      return;
    if (UsesVNextProtocol)
    {
      await ExecuteVNextGetAsync(0xB9).ConfigureAwait(false);
      return;
    }
    Logger.LogDebug("Getting LED active source from wheel");
    var result = await WriteAsync(
      StructHelper.GetBytes(new BasicCommand(0xB9)), true).ConfigureAwait(false);
    if (!result.Success)
      Logger.LogDebug(result.Message ?? string.Empty);
  }

  /// <summary>
  /// Requests the full EEPROM settings bulk from the wheel via command 0xC0.
  /// Returns the decoded settings on success, or null if not supported / timed out.
  /// </summary>
  public async Task<EepromSettings?> GetSettingsAsync(TimeSpan timeout)
  {
    if (Device is not { IsConnected: true })
      return null;

    if (UsesVNextProtocol)
    {
      // vNext does not carry the bulk EEPROM report; the settings snapshot
      // supplies the device settings instead, so returning no raw settings
      // here is expected.
      Logger.LogDebug(
        "Bulk EEPROM settings are not requested over vNext; " +
        "the settings snapshot supplies device settings.");
      return null;
    }

    // The semaphore serializes bulk requests. The completion source is stored before the write, so
    // a reply that arrives right away finds it.
    await _settingsRequestLock.WaitAsync().ConfigureAwait(false);
    var completionSource = new TaskCompletionSource<EepromSettings>(
      TaskCreationOptions.RunContinuationsAsynchronously);
    _settingsCompletionSource = completionSource;
    try
    {
      Logger.LogDebug("Requesting bulk settings from wheel");
      var cmd = StructHelper.GetBytes(new BasicCommand(0xC0));
      var result = await WriteAsync(cmd, true).ConfigureAwait(false);
      if (!result.Success)
      {
        Logger.LogDebug(result.Message ?? string.Empty);
        return null;
      }

      // The timeout starts only after a successful write. When it fires, TrySetCanceled makes the
      // await below throw OperationCanceledException, which is reported as "not supported" and
      // returns null.
      using var cts = new CancellationTokenSource(timeout, _timeProvider);
      cts.Token.Register(() => completionSource.TrySetCanceled());

      var settings = await completionSource.Task.ConfigureAwait(false);
      return settings;
    }
    catch (OperationCanceledException)
    {
      Logger.LogDebug("Bulk settings not supported (timed out)");
      return null;
    }
    finally
    {
      // The field is cleared only while it still holds this request's source.
      Interlocked.CompareExchange(ref _settingsCompletionSource, null, completionSource);
      try
      {
        _settingsRequestLock.Release();
      }
      catch (ObjectDisposedException)
      {
        // Adapter was disposed before this finally block ran.
        // Nothing to release against; swallow and let unwinding propagate.
      }
    }
  }

  /// <summary>Applies the settings from the full bulk EEPROM response (0xC0).</summary>
  internal void ApplyEepromSettings(EepromSettings settings)
  {
    // The catalog wheel is taken from the settings only for non-generic devices whose firmware is
    // unknown or at least RunningWheelTypeInSettingsMinimumFirmware. Otherwise the wheel-related
    // state is left untouched.
    SettingsSupported = true;

    Wheel? settingsWheel = !IsGenericDevice
                           && FirmwareIsUnknownOrReaches(RunningWheelTypeInSettingsMinimumFirmware)
      ? Constants.FindWheelById(settings.WheelType)
      : null;

    Wheel? newWheel = settingsWheel;
    if (newWheel != null)
    {
      var reportedWheelType = Wheel?.WheelType;
      var applicationWheelType = newWheel.Value.WheelType.GetValueOrDefault();
      // A correction is recorded when the wheel type reported earlier differs from the one in the
      // settings. With no earlier type, or a matching one, any pending correction is cleared.
      _pendingWheelTypeCorrection = reportedWheelType is { } reported && reported != applicationWheelType
        ? new WheelTypeCorrection(reported, applicationWheelType)
        : null;
      SetCatalogWheel(newWheel);
      WheelVersion = newWheel.Value.Name;
      WheelType = applicationWheelType;
      // Brightness is hidden only for GxlV1. A missing encoder count becomes 0.
      LedBrightnessIsVisible = newWheel.Value.WheelType != WheelType.GxlV1;
      EncoderCount = (byte)(newWheel.Value.EncoderCount ?? 0);
      if (DeviceViewModel is { } vm)
      {
        vm.Name = WheelVersion;
        vm.Source = ApplicationCore.GetImageResource(newWheel.Value.ImageSource);
        vm.Logo = ApplicationCore.GetImageResource(newWheel.Value.NameImageSource);
        vm.LogoHeight = newWheel.Value.Height;
      }
    }

    var clutchMode = settings.ClutchMode;
    // Mode 2 and anything above 5 collapse to 3; for example, 7 becomes 3, 2 becomes 3 and 4 stays
    // 4. A runtime override keeps the current mode.
    if (clutchMode > 5) clutchMode = 3;
    if (clutchMode == 2) clutchMode = 3;
    if (!ClutchModeIsRuntimeOverride)
      CurrentClutchMode = (ClutchMode)clutchMode;

    // Physical master-clutch state is 1 or 2. Out-of-range reports default to 1.
    var master = settings.Master;
    // The check against 2 runs first, so 3 maps to 1 rather than clamping to 2. The clamp then
    // lifts 0 to 1.
    if (master > 2) master = 1;
    master = Math.Clamp(master, (byte)1, (byte)2);
    MasterClutch = (Clutch)master;

    if (!BitePointIsRuntimeOverride)
    {
      var bpI = settings.BitePointI;
      var bpD = settings.BitePointD;
      // Whole and tenths parts combine, so 12 and 5 give 12.5. The clamp turns 0 and 0 into 0.1
      // and caps at 99.9.
      double fbp = bpI + (bpD / 10d);
      BitePoint = Math.Clamp(fbp, 0.1, 99.9);
    }

    var mode = settings.EncMode;
    // Any mode above 31 is reset to 0.
    EncoderPushButtonActivationMode = mode > 31
      ? (byte)0
      : mode;

    var pw = settings.EncPw;
    // The pulse width is clamped to the range 16 to 250; for example, 10 becomes 16.
    PulseWidth = Math.Clamp(pw, (byte)16, (byte)250);

    var ledBoost = settings.LedBoost;
    // The second value from ClampToNearest is ignored here, so an adjusted brightness is not
    // written back.
    var (clampedEnum, _) = ClampToNearest(ledBoost);
    CurrentLedBrightness = (LedBrightness)clampedEnum;

    LedAnimationSupported = true;
    var animationRgb = settings.StartAnimRGB;
    // Colours change only when at least three bytes are present; otherwise the previous values
    // stay. Animation support is marked true either way.
    if (animationRgb != null && animationRgb.Length >= 3)
    {
      LedAnimationRed = settings.StartAnimRGB?[0] ?? 0;
      LedAnimationGreen = settings.StartAnimRGB?[1] ?? 0;
      LedAnimationBlue = settings.StartAnimRGB?[2] ?? 0;
    }
    // Any nonzero byte means the animation is enabled.
    LedAnimationEnabled = settings.StartAnimEnabled != 0;

    Logger.LogDebug(
      "Applied bulk EEPROM settings: WheelType={0}, ClutchMode={1}, BitePoint={2}, " +
      "PulseWidth={3}, LedBrightness={4}",
      WheelVersion, CurrentClutchMode, BitePoint, PulseWidth, CurrentLedBrightness);
  }

  /// <summary>
  /// Queries run one after another in a fixed order, and the body serial is read only when
  /// supported. A snapshot replaces the 0x90 and 0x92 refreshes.
  /// </summary>
  private async Task GetIndividualSettingsAsync(WheelSettingsSnapshot? snapshot)
  {
    await GetWheelVersionAsync().ConfigureAwait(false);
    await GetMasterClutchAsync().ConfigureAwait(false);
    await GetAllClutchDeadzonesAsync().ConfigureAwait(false);
    await GetLedAnimationColorAsync().ConfigureAwait(false);
    await GetLedAnimationEnabledAsync().ConfigureAwait(false);
    if (SupportsBodySerial)
      await ReadBodySerialAsync().ConfigureAwait(false);

    if (snapshot is not null)
      await ApplyWheelSettingsSnapshotAsync(snapshot).ConfigureAwait(false);
    else
    {
      await RefreshWheelSettingAsync(0x90).ConfigureAwait(false);
      await RefreshWheelSettingAsync(0x92).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Local properties are updated first. The device is then written only for values that had to be
  /// corrected: an encoder mode above 31 is sent back as 0, and brightness is sent only when
  /// ClampToNearest reports it was not already a nearest step.
  /// </summary>
  internal async Task ApplyWheelSettingsSnapshotAsync(WheelSettingsSnapshot snapshot)
  {
    ArgumentNullException.ThrowIfNull(snapshot);
    ApplyEffectiveClutchState(snapshot);
    PulseWidth = Math.Clamp(snapshot.EncoderPulseWidthMilliseconds, (byte)16, (byte)250);
    var reverseButtonMode = snapshot.EncoderMode > 31;
    EncoderPushButtonActivationMode = reverseButtonMode
      ? (byte)0
      : snapshot.EncoderMode;
    var (brightness, brightnessIsNearestAlready) = ClampToNearest(snapshot.LedBrightness);
    CurrentLedBrightness = (LedBrightness)brightness;
    if (reverseButtonMode)
      await SetEncoderModeAsync(EncoderPushButtonActivationMode).ConfigureAwait(false);
    if (!brightnessIsNearestAlready)
      await SetLedBrightnessAsync(CurrentLedBrightness).ConfigureAwait(false);
  }

  private void ApplyEffectiveClutchState(WheelSettingsSnapshot snapshot)
  {
    var mode = snapshot.ClutchMode;
    // The historical compatibility value 255 is an alias for mode 3.
    CurrentClutchMode = mode is (ClutchMode)255
      ? ClutchMode.Launch
      : snapshot.ClutchMode;
    // Only schema version 3 updates deadzones. Its clutch 0 values go to the Clutch2 properties
    // and its clutch 1 values to Clutch1, and other versions leave the deadzones unchanged.
    BitePoint = Math.Clamp(snapshot.BitePoint, 0.1, 99.9);
    if (snapshot.SchemaVersion == 3)
    {
      Clutch2DzMin = snapshot.Clutch0DeadzoneMin;
      Clutch2DzMax = snapshot.Clutch0DeadzoneMax;
      Clutch1DzMin = snapshot.Clutch1DeadzoneMin;
      Clutch1DzMax = snapshot.Clutch1DeadzoneMax;
    }
  }
}
