/*
 * Turns the device manager's device list into setup wheels, keeping only devices that pass the
 * eligibility filter in Wrap. Both the full listing and the lookup by adapter id go through that
 * same filter, so Find returns null for a device that exists but is not eligible.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Projects the current device list into <see cref="ISetupWheel"/>.
/// </summary>
[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(ISetupWheelSource))]
public sealed class DeviceManagerSetupWheelSource(IDeviceManagerService deviceManagerService) : ISetupWheelSource
{
    public IReadOnlyList<ISetupWheel> GetEligibleWheels()
    {
        var wheels = new List<ISetupWheel>();
        // ToList takes a snapshot of the device collection, so the loop works on a list built at
        // this moment.
        foreach (var device in deviceManagerService.Devices.ToList())
        {
            if (Wrap(device) is { } wheel)
            {
                wheels.Add(wheel);
            }
        }
        return wheels;
    }

    public ISetupWheel? Find(Guid adapterId)
    {
        var device = deviceManagerService.Devices.ToList().FirstOrDefault(d => d.AdapterId == adapterId);
        return device is null ? null : Wrap(device);
    }

    /// <summary>
    /// Only devices connected in app mode whose wheel has LEDs or a dashboard display.
    /// </summary>
    private AdapterSetupWheel? Wrap(DeviceViewModel device)
    {
        if (device.ConnectionState != DeviceConnectionState.ConnectedAppMode)
        {
            return null;
        }

        var adapter = deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId);
        // A missing or disconnected adapter rejects the device outright; otherwise the wheel
        // qualifies through LED support or, failing that, a dashboard display.
        if (adapter is not { IsConnected: true } ||
            (adapter.Wheel is not { SupportsLed: true } && !DashboardDisplaySupport.HasDashboardDisplay(adapter)))
        {
            return null;
        }

        return new AdapterSetupWheel(adapter, device.DisplayName);
    }
}
