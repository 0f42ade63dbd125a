/*
 * Declares two LED source switches: by adapter instance with an optional async beforeApply
 * callback, or by adapter id returning a bool.
 */
using SimOs.Core.Devices.Adapters;
using SimOs.Models.Enums;

namespace SimOs.Core.Troubleshooting;

public interface ILedSourceSwitcher
{
    Task SwitchAsync(SimOsUsbDeviceAdapter adapter, LedSourceMode mode,
        Func<Task>? beforeApply = null);

    Task<bool> SwitchAsync(Guid adapterId, LedSourceMode mode);
}
