/*
 * Null-object implementation: it reports 0% brightness, and its set and identify calls complete
 * immediately without touching any adapter or persistence.
 */
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Led;

public sealed class EmptyDeviceLedControl : IDeviceLedControl
{
  public static EmptyDeviceLedControl Instance { get; } = new();
  public double GetBrightnessPercent(IUsbDeviceAdapter adapter) => 0;

  public Task SetBrightnessPercentAsync(IUsbDeviceAdapter adapter, double percent, CancellationToken cancellationToken = default) =>
    Task.CompletedTask;

  public Task IdentifyAsync(IUsbDeviceAdapter adapter, CancellationToken cancellationToken = default) =>
    Task.CompletedTask;
}
