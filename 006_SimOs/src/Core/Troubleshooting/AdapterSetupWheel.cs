/*
 * Wraps a USB device adapter as a setup wheel, passing most properties straight through and
 * branching on the adapter's concrete type. The SimOs adapter supplies its own wheel type and
 * reads and writes the LED source mode on the device itself. Any other UsbDeviceAdapterBase has
 * LED ownership applied directly. Remaining adapters fall back to cached values or completed no-op
 * tasks. The display type comes from a display capability first and from the wheel's dashboard
 * support second.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Models.Enums;

namespace SimOs.Core.Troubleshooting;

internal sealed class AdapterSetupWheel(IUsbDeviceAdapter adapter, string displayName) : ISetupWheel
{
    public Guid Id => adapter.Id;

    public string DisplayName => displayName;

    /// <summary>
    /// A non-SimOs adapter with no wheel reports the enum's default value.
    /// </summary>
    public WheelType WheelType => adapter is SimOsUsbDeviceAdapter simOsAdapter
        ? simOsAdapter.WheelType
        : adapter.Wheel?.WheelType ?? default;

    public IUsbDeviceAdapter Adapter => adapter;

    public bool HasLeds => adapter.Wheel?.SupportsLed ?? false;

    public bool HasLedSource => adapter is SimOsUsbDeviceAdapter && adapter.HasCapability<LedSourceCapability>();

    public LedSourceMode LedSourceMode => adapter.LedSourceMode;

    public DisplayType DisplayType
    {
        get
        {
            var capabilityType = adapter.GetCapability<DisplayCapability>()?.DisplayType;
            // A capability that reports the default display type counts as unknown, so resolution
            // falls through to the wheel check below.
            if (capabilityType is DisplayType type && type != default)
            {
                return type;
            }

            if (adapter.Wheel?.SupportsDashboard == true)
            {
                // Dashboard wheels resolve to VoCore unless the wheel type is FpeV1Usbd480, which
                // maps to Usbd480.
                return WheelType == WheelType.FpeV1Usbd480 ? DisplayType.Usbd480 : DisplayType.VoCore;
            }

            return DisplayType.None;
        }
    }

    public bool LedPresenterSuppressed => adapter is UsbDeviceAdapterBase adapterBase && adapterBase.LedPresenterSuppressed;

    public bool DashboardPresenterSuppressed => adapter.DashboardPresenterSuppressed;

    public bool ManualLedOverrideActive => adapter.ManualLedOverrideActive;

    /// <summary>
    /// Only SimOs adapters read the mode from the device. Others return the cached LedSourceMode in
    /// a task that has already completed.
    /// </summary>
    public Task<LedSourceMode> ReadLedSourceModeAsync(CancellationToken cancellationToken)
        => adapter is SimOsUsbDeviceAdapter simOsAdapter
            ? simOsAdapter.ReadLedSourceModeAsync(cancellationToken)
            : Task.FromResult(adapter.LedSourceMode);

    /// <summary>
    /// SimOsUsbDeviceAdapter is matched first, so it takes the SetLedSourceModeAsync path even if
    /// it is also a UsbDeviceAdapterBase. Adapters matching neither type ignore the request.
    /// </summary>
    public Task SetLedSourceModeAsync(LedSourceMode mode)
        => adapter switch
        {
            SimOsUsbDeviceAdapter simOsAdapter => simOsAdapter.SetLedSourceModeAsync(mode),
            UsbDeviceAdapterBase adapterBase => adapterBase.ApplyLedSourceOwnershipAsync(mode),
            _ => Task.CompletedTask
        };

    public Task RestoreScreenForSimOsAsync() => adapter.RestoreDashboardPresenterForSimOsAsync();
}
