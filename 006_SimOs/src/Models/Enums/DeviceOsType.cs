namespace SimOs.Models.Enums;

/// <summary>
/// Device OS types enum - used for both configuration and device detection
/// </summary>
public enum DeviceOsType
{
    /// <summary>
    /// The order matters for members that have no explicit values; each value follows the previous
    /// one.
    /// </summary>
    Legacy,
    UnifiedControllerGen2,
    SimOs
}
