/*
 * Declares display rendering seams: a dashboard target that holds a hit-test map, an active screen
 * index and a device context, an off-thread frame renderer, a factory for render services of a
 * given size, and a factory for a display service bundle per device id.
 */
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Models;

namespace SimOs.Core.Display;

public interface IDeviceDashboardRenderTarget
{
    IDashboardHitTestMap? HitTestMap { get; set; }

    int ActiveScreenIndex { get; set; }

    /// <summary>
    /// settings defaults to null, so a caller may pass only the adapter.
    /// </summary>
    void SetDeviceContext(IUsbDeviceAdapter adapter, DeviceSettings? settings = null);
}

public interface IOffThreadFrameTarget
{
    bool TryRenderFrameOffUiThread(
        TelemetryData telemetry,
        ISharedFrameProducer frameProducer,
        ReadOnlySpan<double> telemetrySnapshot,
        ReadOnlySpan<string> telemetryStringSnapshot,
        out bool written);
}

public interface ILivePreviewRendererFactory
{
    IDashboardRenderService Create(int width, int height);
}

public interface IDisplayServiceFactory
{
    DisplayServiceBundle CreateForDevice(Guid deviceId);
}
