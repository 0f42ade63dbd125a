using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SimOs.Core.Display;

namespace SimOs.ViewModels.IdleScreens;

/// <summary>
/// One render-resolution choice in the idle-screen editor dropdown.
/// </summary>
/// <param name="Width">Pixel width of the render canvas.</param>
/// <param name="Height">Pixel height of the render canvas.</param>
/// <param name="DisplayName">Human-readable label shown in the dropdown.</param>
public sealed record IdleScreenResolutionOption(int Width, int Height, string DisplayName)
{
    /// <summary>
    /// Gets the editor resolution choices for the current device, with the device's own resolution first and the
    /// known screen configurations appended after it.
    /// </summary>
    public static IReadOnlyList<IdleScreenResolutionOption> ForDevice(int deviceWidth, int deviceHeight)
    {
        // The device's own resolution goes in first so it is always the first entry, even when the
        // device size is zero or matches a preset. Its label is formatted with the current
        // culture.
        List<IdleScreenResolutionOption> options = new()
        {
            new IdleScreenResolutionOption(deviceWidth, deviceHeight, string.Format(
                CultureInfo.CurrentCulture,
                SimOs.Resources.Strings.DeviceDisplayStrings.IdleEditor_Resolution_ThisDeviceFormat,
                deviceWidth,
                deviceHeight)),
        };
        // Presets are appended in the order ScreenConfigurations.All yields them, and no entry is
        // removed, so a preset with the same size as the device still shows up as a second entry.
        options.AddRange(ScreenConfigurations.All.Select(static screen => new IdleScreenResolutionOption(screen.RenderWidth, screen.RenderHeight, screen.DisplayName)));
        // The list is returned typed as read-only.
        return options;
    }
}

/// <summary>
/// One editor choice with a user-facing name and the value it writes.
/// </summary>
/// <param name="Value">Value written when the choice is selected.</param>
/// <param name="DisplayName">Name shown in the editor.</param>
public sealed record IdleScreenEditorChoice<T>(T Value, string DisplayName);
