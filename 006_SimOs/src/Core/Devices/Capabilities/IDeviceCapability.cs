namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// A named feature of an installed on-wheel controller, probed empirically after connection. Capabilities are
/// evidence of firmware behavior: a firmware update changes what a device does, and a capability disappears from
/// the surface exactly when its evidence disappears.
/// </summary>
/// <remarks>
/// This interface lives in the Core devices surface rather than the application content assembly so downstream
/// device capability consumers can depend on the contract without inheriting the full controller runtime.
/// </remarks>
public interface IDeviceCapability
{
    /// <summary>
    /// The capability's name. Renaming one invalidates cached evidence under the old name.
    /// </summary>
    string CapabilityName { get; }
}
