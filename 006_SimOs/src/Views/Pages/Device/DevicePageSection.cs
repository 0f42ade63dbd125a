namespace SimOs.Views.Pages.Device;

/// <summary>
/// The tabs of the device page, in the order they are shown.
/// </summary>
public enum DevicePageSection
{
    General,
    Led,
    Display,
    Power,
    UltraLink,
    InputTest,
    Diagnostics,
    Firmware
}
