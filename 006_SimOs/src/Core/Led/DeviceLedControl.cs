/*
 * Manages per-device LED brightness and the Identify flash. A brightness change is applied in
 * memory to the adapter's brightness limits, when the adapter carries them, and is then always
 * written to the device settings. Identify holds exclusive manual output while the white frame is
 * shown. For UsbDeviceAdapterBase it uses an owner token tied to the connection generation; for
 * other adapters it uses the plain ManualLedOverrideActive flag. The previous output is restored
 * in a finally block in every case.
 */
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led;

/// <summary>
/// Drives the per-device left-panel LED tools: the brightness cap (clamped to 0-100% and
/// remembered per device) and the Identify flash (all cards 2s bright white then restored).
/// Stateless; the brightness lives in the device settings.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDeviceLedControl))]
public sealed class DeviceLedControl(IDevicePersistence devicePersistence, LedMapRegistry ledMaps, TimeProvider? timeProvider = null) : IDeviceLedControl
{
  private readonly IDevicePersistence _devicePersistence = devicePersistence ?? throw new ArgumentNullException(nameof(devicePersistence));
  private readonly LedMapRegistry _ledMaps = ledMaps ?? throw new ArgumentNullException(nameof(ledMaps));
  /// <summary>
  /// The hold delay runs on this clock, so a fake TimeProvider can drive the two-second wait
  /// without real time passing.
  /// </summary>
  private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
  public static readonly TimeSpan IdentifyHold = TimeSpan.FromSeconds(2);
  private static readonly RgbColor IdentifyColor = new(byte.MaxValue, byte.MaxValue, byte.MaxValue);

  public double GetBrightnessPercent(IUsbDeviceAdapter adapter)
  {
    ArgumentNullException.ThrowIfNull(adapter);
    // Only UsbDeviceAdapterBase carries brightness limits, so other adapters report 0 here even
    // when a value is persisted for them.
    return adapter is UsbDeviceAdapterBase owned ? owned.LedBrightnessLimits.TelemetryPercent : 0;
  }

  public async Task SetBrightnessPercentAsync(IUsbDeviceAdapter adapter, double percent, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(adapter);
    // For example, 150 becomes 100 and -5 becomes 0; the clamped value is what both the limits and
    // the settings receive.
    var clamped = Math.Clamp(percent, 0, 100);
    if (adapter is UsbDeviceAdapterBase owned)
    {
      var ledMap = MapFor(adapter);
      if (ledMap is { } map)
      {
        // With a map, the limits build a per-LED channel and role table; only the telemetry
        // percentage changes, while the button and matrix values are passed back unchanged.
        owned.LedBrightnessLimits.Configure(map, clamped, owned.LedBrightnessLimits.ButtonPercent, owned.LedBrightnessLimits.MatrixPercent);
      }
      else
      {
        // Without a map, the limits drop their per-LED tables, so every index falls back to the
        // button channel multiplier.
        owned.LedBrightnessLimits.Configure(clamped, owned.LedBrightnessLimits.ButtonPercent, owned.LedBrightnessLimits.MatrixPercent);
      }

      owned.RefreshLedProfile();
    }

    // Persistence runs for every adapter type, after the in-memory update, so the stored value is
    // the same clamped percentage.
    await _devicePersistence.UpdateDeviceSettingsAsync(
      adapter.Id,
      settings => { settings.TelemetryLedBrightnessPercent = clamped; },
      cancellationToken).ConfigureAwait(false);
  }

  public async Task IdentifyAsync(IUsbDeviceAdapter adapter, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(adapter);
    // A wheel with no map key, an unknown key or a map with zero profile LEDs makes Identify a
    // no-op.
    if (MapFor(adapter) is not { ProfileLedCount: > 0 } ledMap)
    {
      return;
    }

    // Everything is bright white for two seconds, then the cards return to their
    // configured state. A brightness cap that does not reach 100% merely makes
    // the flash dimmer: WYSIWYG still, and the identification time stays fixed.
    var identifyColors = new RgbColor[ledMap.ProfileLedCount];
    Array.Fill(identifyColors, IdentifyColor);
    if (adapter is UsbDeviceAdapterBase owned)
    {
      var generation = owned.ConnectionGeneration;
      // A fresh object acts as the ownership token, and the generation ties the override to the
      // current connection; if acquisition fails, Identify sends nothing.
      var owner = new object();
      if (!owned.TryAcquireManualLedOverride(owner, generation))
      {
        return;
      }

      try
      {
        var outcome = await owned.SendOwnedManualLedDataAsync(owner, generation, identifyColors).ConfigureAwait(false);
        // The hold only happens when the frame actually went out; otherwise the override is
        // released at once.
        if (outcome == LedFrameSendOutcome.Success)
        {
          await Task.Delay(IdentifyHold, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
      }
      catch (OperationCanceledException)
      {
      }
      finally
      {
        // When release-and-refresh returns false, a conditional refresh is still attempted.
        if (!owned.TryReleaseManualLedOverrideAndRefresh(owner, generation))
        {
          owned.RefreshLedProfileIfManualOutputAvailable();
        }
      }

      return;
    }

    // The prior flag value is restored rather than forced to false, so an override that was
    // already active stays active.
    var previousOverride = adapter.ManualLedOverrideActive;
    adapter.ManualLedOverrideActive = true;
    try
    {
      await LedMessageSender.SendLedDataAsync(adapter, identifyColors, LedWriteRole.Startup).ConfigureAwait(false);
      await Task.Delay(IdentifyHold, _timeProvider, cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
      adapter.ManualLedOverrideActive = previousOverride;
      (adapter as UsbDeviceAdapterBase)?.RefreshLedProfile();
    }
  }

  private LedMap? MapFor(IUsbDeviceAdapter adapter)
  {
    // A missing wheel or empty key yields no map without querying the registry.
    var ledMapKey = adapter.Wheel?.LedMapKey;
    return string.IsNullOrEmpty(ledMapKey) ? null : _ledMaps.TryGetLedMap(ledMapKey);
  }
}
