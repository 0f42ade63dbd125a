using SimOs.Core.Devices.Adapters;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Shares one query pipeline, and one acquisition loop, per device adapter among its consumers.
/// </summary>
public interface ISharedIoHealthPollers
{
    /// <summary>
    /// Callers asking for the same adapter share one poller and one acquisition loop.
    /// </summary>
    IIoHealthPoller GetPoller(SimOsUsbDeviceAdapter adapter);
}
