using SimOs.Core.Devices.Capabilities;
using SimOs.Models;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// One answer to the question dashboard-capable adapters must answer: is there a pixel
/// consumer? Either the wheel model supports a dashboard or the adapter has a display
/// capability.
/// </summary>
public static class DashboardDisplaySupport
{
    /// <summary>
    /// Either source is enough; a null Wheel falls back to the capability check.
    /// </summary>
    public static bool HasDashboardDisplay(this IUsbDeviceAdapter adapter) =>
        adapter.Wheel?.SupportsDashboard == true
        || adapter.HasCapability<DisplayCapability>();

    /// <summary>
    /// Whether scenes can use touch.
    ///
    /// This is true unless the wheel model exists and says a dashboard it serves
    /// has no touch. Open rule: a device with no Wheel asserts nothing, so an
    /// unknown model gets touch.
    /// </summary>
    public static bool OffersDashboardTouch(this IUsbDeviceAdapter adapter) =>
        adapter.Wheel is not { SupportsDashboard: true } w || w.SupportsTouch;
}
