/*
 * Declares per-adapter LED control: reading brightness as a percentage synchronously, and setting
 * brightness or running identify asynchronously with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Led;

public interface IDeviceLedControl
{
    double GetBrightnessPercent(IUsbDeviceAdapter adapter);
    Task SetBrightnessPercentAsync(IUsbDeviceAdapter adapter, double percent, CancellationToken cancellationToken = default);
    Task IdentifyAsync(IUsbDeviceAdapter adapter, CancellationToken cancellationToken = default);
}
