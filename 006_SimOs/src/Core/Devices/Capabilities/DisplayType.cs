namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Wire values are the raw SetDisplay command codes.
/// </summary>
public enum DisplayType
{
    /// <summary>
    /// The numeric values go on the wire, so renumbering changes device commands.
    /// </summary>
    None = 0,
    VoCore = 1,
    Usbd480 = 2,
    VoCoreMPro = 3,
}
