using SimOs.Core.Devices.Core;
using SimOs.Core.Led;
using SimOs.Models.Data.Commands.Led;
using SimOs.Core.Devices.Adapters;
using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// The wheel check's LED door. Drives the adapter's manual LED output and
/// tears it down when the session is disposed, whichever way the wizard
/// exits. Write failures are reported, not retried.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IWheelCheckLeds))]
public sealed class AdapterWheelCheckLeds : IWheelCheckLeds
{
	public IWheelCheckLedSession? TryAcquire(IUsbDeviceAdapter adapter)
	{
		ArgumentNullException.ThrowIfNull(adapter);

		if (adapter is not UsbDeviceAdapterBase owned) {
			return null;  // only the shared adapter base offers manual LED output
		}

		// The generation ties ownership to this connection cycle; after a reconnect the adapter
		// can reject sends and releases from the old one.
		int generation = owned.ConnectionGeneration;
		// A fresh object per session, so only this session can send to or release the override it
		// acquired.
		object owner = new();
		return owned.TryAcquireManualLedOverride(owner, generation)
			? new Session(owned, owner, generation)
			: null;  // another owner holds the manual LED output
	}

	private sealed class Session : IWheelCheckLedSession
	{
		private readonly UsbDeviceAdapterBase _adapter;
		private readonly object _owner;
		private readonly int _generation;
		private int _released;

		public Session(UsbDeviceAdapterBase adapter, object owner, int generation)
		{
			_adapter = adapter;
			_owner = owner;
			_generation = generation;
		}

		public async Task<bool> ShowAsync(RgbColor[] frame)
		{
			// Once disposed, frames are refused without touching the adapter.
			if (Volatile.Read(ref _released) != 0) {
				return false;
			}

			// Any outcome other than Success counts as a failed write; it is not retried.
			return await _adapter.SendOwnedManualLedDataAsync(_owner, _generation, frame).ConfigureAwait(false) == LedFrameSendOutcome.Success;
		}

		public ValueTask DisposeAsync()
		{
			// Only the first dispose releases the override; later calls do nothing.
			if (Interlocked.Exchange(ref _released, 1) != 0) {
				return ValueTask.CompletedTask;
			}

			if (!_adapter.TryReleaseManualLedOverrideAndRefresh(_owner, _generation)) {
				// The old connection cycle is gone (wheel unplugged mid-check).
				// Still return ownership to the current cycle so a reconnect is
				// profile-driven again rather than permanently manual.
				_adapter.RefreshLedProfileIfManualOutputAvailable();
			}

			return ValueTask.CompletedTask;
		}
	}
}
