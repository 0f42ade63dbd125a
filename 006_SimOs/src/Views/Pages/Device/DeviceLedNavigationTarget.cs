using SimOs.Core.Content;
using SimOs.ViewModels;

namespace SimOs.Views.Pages.Device;

/// <summary>Identifies a selected LED setting to open for a device.</summary>
internal sealed record DeviceLedNavigationTarget(
    DeviceViewModel Device,
    ContentLedEditorContext Context)
{
    /// <summary>
    /// Restated as an init property so a with expression can retarget the device and keep the LED
    /// context.
    /// </summary>
    public DeviceViewModel Device { get; init; } = Device;

    public ContentLedEditorContext Context { get; init; } = Context;
}
