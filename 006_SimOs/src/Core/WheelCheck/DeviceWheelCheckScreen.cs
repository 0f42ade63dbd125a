using SimOs.Core.Devices.Core;
using SimOs.Core.Display;
using static SimOs.Core.Display.UsbTreeWalker;
using SimOs.Core.Devices.Adapters;
using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// Shows the wheel-check display pattern on the dashboard display found
/// beside an adapter's USB device. Normal dashboard output is paused while
/// the check runs, and touches are reported through the session.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IWheelCheckScreen))]
public sealed class DeviceWheelCheckScreen : IWheelCheckScreen
{
	private readonly DisplayTestService _displayTest;
	/// <summary>
	/// Maps the wheel's device id, possibly null, to a display; injectable so the hub walk can be
	/// swapped out.
	/// </summary>
	private readonly Func<string?, DisplayDeviceInfo?> _findDisplay;

	public DeviceWheelCheckScreen(DisplayTestService displayTest)
		: this(displayTest, UsbTreeWalker.FindDisplayOnSameHub)
	{
	}

	internal DeviceWheelCheckScreen(
		DisplayTestService displayTest,
		Func<string?, DisplayDeviceInfo?> findDisplay)
	{
		_displayTest = displayTest ?? throw new ArgumentNullException(nameof(displayTest));
		_findDisplay = findDisplay ?? throw new ArgumentNullException(nameof(findDisplay));
	}

	public async Task<IWheelCheckScreenSession?> ShowTestPatternAsync(
		IUsbDeviceAdapter adapter,
		CancellationToken cancellationToken)
	{
		// The device itself may be null; only the adapter reference is required.
		ArgumentNullException.ThrowIfNull(adapter);

		// The display is the one on the same USB hub as the wheel.
		DisplayDeviceInfo? display = _findDisplay(adapter.Device?.DeviceId);
		if (display is null) {
			return null;
		}

		// Only adapters built on the shared base can pause dashboard output; others run the
		// pattern alongside normal output and nothing is restored for them.
		UsbDeviceAdapterBase? owned = adapter as UsbDeviceAdapterBase;
		if (owned is not null) {
			// Output is paused before the pattern starts so normal frames cannot overwrite the
			// test image.
			await owned.SetDashboardOutputForTestAsync(false);
		}

		bool started = false;
		try {
			started = await _displayTest.StartPatternAsync(
				display,
				cancellationToken,
				DashboardDisplaySupport.OffersDashboardTouch(adapter));
		}
		finally {
			// Dispatcher work or driver acceptance can be interrupted after part
			// of the display path has started. Return ownership to ordinary
			// output before a failed check lets the caller continue normally.
			if (!started && owned is not null) {
				await owned.SetDashboardOutputForTestAsync(true);
			}
		}

		// A null result means no display was found or the pattern did not start; either way
		// dashboard output is back on.
		return started ? new Session(_displayTest, owned) : null;
	}

	private sealed class Session : IWheelCheckScreenSession
	{
		private readonly DisplayTestService _displayTest;
		private readonly UsbDeviceAdapterBase? _adapter;
		private int _closed;

		public Session(DisplayTestService displayTest, UsbDeviceAdapterBase? adapter)
		{
			_displayTest = displayTest;
			_adapter = adapter;
			// The subscription lives until disposal, which removes it so the service does not keep
			// this session alive.
			_displayTest.Touched += OnTouched;
		}

		public event EventHandler? Touched;

		public async ValueTask DisposeAsync()
		{
			// Only the first close stops the pattern, so output is never
			// restored twice.
			if (Interlocked.Exchange(ref _closed, 1) != 0) {
				return;
			}

			_displayTest.Touched -= OnTouched;
			// Stop the pattern before re-enabling output, otherwise normal frames and the pattern
			// would briefly compete for the display.
			await _displayTest.StopAsync();
			if (_adapter is not null) {
				await _adapter.SetDashboardOutputForTestAsync(true);
			}
		}

		private void OnTouched() => Touched?.Invoke(this, EventArgs.Empty);
	}
}
