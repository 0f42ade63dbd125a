using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Models;

namespace SimOs.Core.Led;

/// <summary>
/// Authoritative application of LED control values. Every control surface (the device tray,
/// the LED workspace, the editor) performs identical observable work by calling this surface:
/// the persisted setting drives the adapter state, so displays are reconciliations rather
/// than independent mutations.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDeviceLedControl))]
public sealed class DeviceLedControl : IDeviceLedControl
{
	/// <summary>
	/// How long the white identify frame stays on before the profile is restored.
	/// </summary>
	public static readonly TimeSpan IdentifyHold = TimeSpan.FromSeconds(2);
	private static readonly SimOs.Models.Data.Commands.Led.RgbColor IdentifyColor = new SimOs.Models.Data.Commands.Led.RgbColor(255, 255, 255);

	private readonly IDevicePersistence _devicePersistence;
	private readonly LedMapRegistry _ledMaps;
	private readonly TimeProvider _timeProvider;

	public DeviceLedControl(IDevicePersistence devicePersistence, LedMapRegistry ledMaps, TimeProvider? timeProvider = null)
	{
		_devicePersistence = devicePersistence ?? throw new ArgumentNullException(nameof(devicePersistence));
		_ledMaps = ledMaps ?? throw new ArgumentNullException(nameof(ledMaps));
		_timeProvider = timeProvider ?? TimeProvider.System;
	}

	public double GetBrightnessPercent(IUsbDeviceAdapter adapter)
	{
		ArgumentNullException.ThrowIfNull(adapter);
		// Adapters not derived from UsbDeviceAdapterBase have no brightness limits and report 0.
		return adapter is UsbDeviceAdapterBase b ? b.LedBrightnessLimits.TelemetryPercent : 0;
	}

	public async Task SetBrightnessPercentAsync(IUsbDeviceAdapter adapter, double percent, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(adapter);
		// Out-of-range input is clamped, so 150 stores and applies 100 and -5 applies 0.
		var clamped = Math.Clamp(percent, 0, 100);
		if (adapter is UsbDeviceAdapterBase baseAdapter)
		{
			var map = MapFor(adapter);
			if (map.HasValue)
			{
				// Button and matrix levels are passed back unchanged so only the telemetry level
				// moves.
				baseAdapter.LedBrightnessLimits.Configure(map.Value, clamped,
					baseAdapter.LedBrightnessLimits.ButtonPercent, baseAdapter.LedBrightnessLimits.MatrixPercent);
			}
			else
			{
				// No per-map geometry to balance: a single re-derivation covers the level.
				baseAdapter.LedBrightnessLimits.Configure(telemetryPercent: clamped,
					buttonPercent: baseAdapter.LedBrightnessLimits.ButtonPercent,
					matrixPercent: baseAdapter.LedBrightnessLimits.MatrixPercent);
			}

			// Reapplies the profile so the new multipliers reach the LEDs before the setting is
			// persisted.
			baseAdapter.RefreshLedProfile();
		}

		// Persisted even for adapters without brightness limits, so the saved setting holds the
		// clamped value either way.
		await _devicePersistence.UpdateDeviceSettingsAsync(
			adapter.Id,
			settings => settings.TelemetryLedBrightnessPercent = clamped,
			cancellationToken).ConfigureAwait(false);
	}

	public async Task IdentifyAsync(IUsbDeviceAdapter adapter, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(adapter);
		// A wheel without an LED map (or with no profile LEDs) has nothing to light.
		var logicalLedCount = MapFor(adapter) is { } wheelMap ? wheelMap.ProfileLedCount : 0;
		if (logicalLedCount <= 0)
		{
			return;
		}

		// One white entry per profile LED, the same count the map reports.
		var white = new SimOs.Models.Data.Commands.Led.RgbColor[logicalLedCount];
		Array.Fill(white, IdentifyColor);

		if (adapter is UsbDeviceAdapterBase ownedAdapter)
		{
			// The identify flash claims the wheel's manual LED lease for the current
			// connection generation only.
			var generation = ownedAdapter.ConnectionGeneration;
			// A fresh object identifies this flash as the lease owner, so no other caller can
			// release it.
			var owner = new object();
			// If another owner already holds the manual lease, the wheel is not flashed at all.
			if (!ownedAdapter.TryAcquireManualLedOverride(owner, generation))
			{
				return;
			}

			try
			{
				// Only a delivered frame is held; otherwise the lease is released at once.
				if (await ownedAdapter.SendOwnedManualLedDataAsync(owner, generation, white).ConfigureAwait(false)
					== LedFrameSendOutcome.Success)
				{
					// Cancellation during the hold only shortens the flash; the lease is still
					// released in finally.
					await Task.Delay(IdentifyHold, _timeProvider, cancellationToken).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException)
			{
			}
			finally
			{
				// If the lease can no longer be released, refresh the profile instead.
				if (!ownedAdapter.TryReleaseManualLedOverrideAndRefresh(owner, generation))
				{
					ownedAdapter.RefreshLedProfileIfManualOutputAvailable();
				}
			}

			return;
		}

		// Adapters without the owned-lease surface get a plain manual frame.
		var previousOverride = adapter.ManualLedOverrideActive;
		adapter.ManualLedOverrideActive = true;
		try
		{
			await LedMessageSender.SendLedDataAsync(adapter, white, LedWriteRole.Startup).ConfigureAwait(false);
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
		// A wheel with no key or an empty key has no map; otherwise the registry lookup may still
		// return null.
		var ledMapKey = adapter.Wheel?.LedMapKey;
		return string.IsNullOrEmpty(ledMapKey) ? null : _ledMaps.TryGetLedMap(ledMapKey);
	}
}
