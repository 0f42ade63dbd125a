/*
 * Lists the kinds of USB tree node and the connection statuses of a port.
 */
using System.Text.Json.Serialization;

namespace SimOs.Core.Display;

public enum UsbNodeKind
{
    Unknown,
    HostController,
    RootHub,
    Hub,
    UsbDevice,
    CompositeChild,
    Other,
}

/// <summary>
/// The converter makes System.Text.Json write this enum as member names rather than numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<UsbPortConnectionStatus>))]
public enum UsbPortConnectionStatus
{
    NoDeviceConnected,
    DeviceConnected,
    DeviceFailedEnumeration,
    DeviceGeneralFailure,
    DeviceCausedOvercurrent,
    DeviceNotEnoughPower,
    DeviceNotEnoughBandwidth,
    DeviceHubNestedTooDeeply,
    DeviceInLegacyHub,
    DeviceEnumerating,
    DeviceReset,
}
