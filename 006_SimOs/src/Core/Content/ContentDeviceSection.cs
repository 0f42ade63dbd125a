namespace SimOs.Core.Content;

/// <summary>
/// Represents the mutually exclusive device settings sections shared by Help, Simulator, and Diagnostics.
/// </summary>
public enum ContentDeviceSection
{
    /// <summary>
    /// These sections are shared by Help, Simulator and Diagnostics.
    /// </summary>
    General,
    UltraLink,
    Firmware
}
