/*
 * A do-nothing LED control: brightness reads as 0, and setting brightness or identifying completes
 * at once without touching the adapter.
 */
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Led;

/// <summary>
/// Inert <see cref="IDeviceLedControl"/>: reports no brightness and does nothing.
/// </summary>
public sealed class EmptyDeviceLedControl : IDeviceLedControl
{
	/// <summary>
	/// One shared copy is enough, since the type holds no state.
	/// </summary>
	public static EmptyDeviceLedControl Instance { get; } = new();

	public double GetBrightnessPercent(IUsbDeviceAdapter adapter) => 0;

	public Task SetBrightnessPercentAsync(IUsbDeviceAdapter adapter, double percent, CancellationToken cancellationToken = default) => Task.CompletedTask;

	public Task IdentifyAsync(IUsbDeviceAdapter adapter, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
