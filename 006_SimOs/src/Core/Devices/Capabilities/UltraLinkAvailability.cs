using SimOs.Core.Devices.Core;

namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Internal helpers for checking device capability availability at runtime.
/// </summary>
internal static class UltraLinkAvailability
{
    /// <summary>
    /// Returns true if the adapter exposes UltraLINK capability.
    /// </summary>
    internal static bool IsAvailable(IUsbDeviceAdapter? adapter)
    {
        // A null adapter counts as no UltraLINK, so callers may check before any device is
        // attached.
        if (adapter is null)
        {
            return false;
        }

        return adapter.HasCapability<UltraLinkCapability>();
    }
}
