using System.Threading.Tasks;

using SimOs.Core.Devices.Capabilities;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Display-controller identity on a device: whether the device accepts a declared controller and which
/// controller is declared.
/// </summary>
public interface IDeclaredDisplayDevice
{
    /// <summary>
    /// Declaring a display type only matters when the device accepts a declared controller.
    /// </summary>
    bool AcceptsDeclaredDisplay { get; }
    DisplayType DeclaredDisplayType { get; }
    /// <summary>
    /// Stores the chosen controller as the device's declared display type.
    /// </summary>
    Task SetDeclaredDisplayTypeAsync(DisplayType displayType);
}
