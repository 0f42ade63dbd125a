using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.ViewModels;

namespace SimOs.Views.Pages.Device;

/// <summary>Determines whether device-specific sections belong in the navigation.</summary>
internal static class DevicePageSectionAvailability
{
    private static bool DevToolsCompiledIn
    {
        get
        {
#if DEBUG || DEVTOOLS
            return true;
#else
            return false;
#endif
        }
    }

    /// <summary>Returns whether a section is currently applicable for this adapter.</summary>
    /// <remarks>
    /// Capability-gated sections deliberately distinguish absent support from missing device data.
    /// Display and LED require feature state read from connected firmware, while UltraLink also
    /// accepts a safe compatibility baseline when a lower-firmware v2 bind packet carries no baseline facts.
    /// DetectedWheel and GenericDevice are fallback identities, not proof of concrete hardware support.
    /// </remarks>
    internal static bool IsAvailable(
        DevicePageSection section,
        DeviceViewModel device,
        IUsbDeviceAdapter? adapter)
    {
        return IsAvailable(section, device, adapter, DevToolsCompiledIn);
    }

    /// <summary>Returns availability with an explicit dev-tools compilation state.</summary>
    internal static bool IsAvailable(
        DevicePageSection section,
        DeviceViewModel device,
        IUsbDeviceAdapter? adapter,
        bool includeDevToolsSections)
    {
        if (section == DevicePageSection.Firmware)
        {
            return true;
        }

        if (device.ConnectionState != DeviceConnectionState.ConnectedAppMode)
        {
            return false;
        }

        return section switch
        {
            DevicePageSection.General or
            DevicePageSection.InputTest => true,
            DevicePageSection.Led => adapter?.HasCapability<LedCapability>() == true,
            DevicePageSection.Display => adapter?.HasCapability<DisplayCapability>() == true,
            // No bool is surfaced by current firmware. The numeric POW probe is for
            // guarded diagnostics only.
            DevicePageSection.Power => false,
            DevicePageSection.UltraLink => UltraLinkAvailability.IsAvailable(adapter),
            DevicePageSection.Diagnostics => includeDevToolsSections &&
                                             adapter is SimOsUsbDeviceAdapter,
            _ => false
        };
    }

    /// <summary>
    /// Reports whether an identity disclosure may later reveal a concrete capability.
    /// </summary>
    internal static bool MayBecomeAvailable(
        DevicePageSection section,
        DeviceViewModel device,
        IUsbDeviceAdapter? adapter)
    {
        return MayBecomeAvailable(section, device, adapter, DevToolsCompiledIn);
    }

    /// <summary>
    /// Reports whether a pending identity disclosure may reveal a section, without implying it supports the device.
    /// </summary>
    internal static bool MayBecomeAvailable(
        DevicePageSection section,
        DeviceViewModel device,
        IUsbDeviceAdapter? adapter,
        bool includeDevToolsSections)
    {
        if (IsAvailable(section, device, adapter, includeDevToolsSections) ||
            section == DevicePageSection.Power ||
            (section == DevicePageSection.Diagnostics && !includeDevToolsSections))
        {
            return false;
        }

        return device.ConnectionState != DeviceConnectionState.ConnectedAppMode ||
               adapter is null ||
               (adapter.Wheel is null &&
                adapter is not SimOsUsbDeviceAdapter { IsGenericDevice: true }) ||
               string.IsNullOrEmpty(adapter.FirmwareVersion);
    }
}
