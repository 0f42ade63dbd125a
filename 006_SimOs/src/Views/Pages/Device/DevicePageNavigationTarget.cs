using SimOs.ViewModels;

namespace SimOs.Views.Pages.Device;

/// <summary>A device view to open with optional transient opening requests.</summary>
internal sealed record DevicePageNavigationTarget(DeviceViewModel Device, DevicePageSection Section)
{
    /// <summary>
    /// Restating the positional parameter as an init property lets a with expression swap the
    /// device while keeping the section and the one-shot dialog requests.
    /// </summary>
    public DeviceViewModel Device { get; init; } = Device;

    /// <summary>The page section to open for this device view.</summary>
    public DevicePageSection Section { get; init; } = Section;

    /// <summary>Requests that the UltraLink Lighting dialog should open when the page receives the View.</summary>
    public bool OpenUltraLinkLighting { get; init; }

    /// <summary>Optionally focuses a known group on the first configuration of an opened dialog.</summary>
    public string? UltraLinkLightingGroupId { get; init; }
}
