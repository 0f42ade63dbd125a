using System.Threading.Tasks;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// What the wheel-type switch feature touches on a device, split out as an interface so the feature's
/// tests run against a fake target. IWheelTypeSwitchTarget declares only what the feature reads
/// and stages, and ISimOsUsbDevice implements it.
/// </summary>
public interface IWheelTypeSwitchTarget
{
    /// <summary>
    /// The wheel type the device currently reports, read before a switch.
    /// </summary>
    WheelType WheelType { get; }
    /// <summary>
    /// Stages the new type on the device; the result reports whether it was accepted.
    /// </summary>
    Task<bool> SetDeviceVersionAsync(WheelType wheelType);
}
