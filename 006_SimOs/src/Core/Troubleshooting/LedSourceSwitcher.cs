/*
 * Stores a new LED source mode in the adapter's persisted settings, then applies it to the live
 * adapter. The settings write always finishes before the device is touched. Adapters are found by
 * id through the device manager.
 */
using System;
using System.Threading.Tasks;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Models.Enums;
using SimOs.Services;

namespace SimOs.Core.Troubleshooting;

[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(ILedSourceSwitcher))]
public sealed class LedSourceSwitcher : ILedSourceSwitcher
{
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly IDevicePersistence _devicePersistence;

    public LedSourceSwitcher(IDeviceManagerService deviceManagerService, IDevicePersistence devicePersistence)
    {
        _deviceManagerService = deviceManagerService;
        _devicePersistence = devicePersistence;
    }

    /// <summary>
    /// Returns false, without persisting anything, when the id resolves to no adapter or to one
    /// outside both handled types. The SimOs case comes first and goes through the overload below
    /// without a beforeApply hook.
    /// </summary>
    public async Task<bool> SwitchAsync(Guid adapterId, LedSourceMode mode)
    {
        switch (_deviceManagerService.GetUsbDeviceAdapterById(adapterId))
        {
            case SimOsUsbDeviceAdapter simOsAdapter:
                await SwitchAsync(simOsAdapter, mode);
                return true;
            case UsbDeviceAdapterBase adapter:
                // Passing default as the token means this settings write cannot be cancelled.
                await _devicePersistence.UpdateDeviceSettingsAsync(
                    adapter.Id,
                    settings => settings.LedSourceMode = mode,
                    default);
                await adapter.ApplyLedSourceOwnershipAsync(mode);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// beforeApply runs after the new mode is stored but before the adapter switches, so callers
    /// can prepare state in between. A null hook is skipped.
    /// </summary>
    public async Task SwitchAsync(SimOsUsbDeviceAdapter adapter, LedSourceMode mode, Func<Task> beforeApply = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        await _devicePersistence.UpdateDeviceSettingsAsync(
            adapter.Id,
            settings => settings.LedSourceMode = mode,
            default);

        if (beforeApply != null)
        {
            await beforeApply();
        }

        await adapter.SetLedSourceModeAsync(mode);
    }
}
