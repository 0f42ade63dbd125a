/*
 * Immutable record of one device's display fields, stored inside profiles and held by the draft.
 * Its value equality drives the draft's IsDirty and no-op edit checks. FromSettings reads device
 * fields with defaults, WriteTo writes them back, and WithIdle swaps only the idle choice.
 */
using System.Text.Json.Serialization;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display.IdleScreens;

namespace SimOs.Core.Display.Profiles;

public sealed record DisplaySettingsSnapshot(
    bool DisplayEnabled,
    byte Brightness,
    int TargetFps,
    bool MjpegEnabled,
    bool PartialUpdatesEnabled,
    bool TouchEnabled,
    string? DashboardLayoutId,
    IdleScreenChoice IdleScreen,
    Guid? CustomIdleScreenId,
    string? DashboardColorwayId = null)
{
    /// <summary>
    /// A Custom choice without an id reads as BuiltIn. JsonIgnore keeps this computed value out of
    /// serialized output.
    /// </summary>
    [JsonIgnore]
    public IdleScreenSelection IdleSelection => IdleScreen == IdleScreenChoice.Custom && CustomIdleScreenId is { } customId
        ? new IdleScreenSelection(IdleScreenChoice.Custom, customId)
        : new IdleScreenSelection(IdleScreen == IdleScreenChoice.Custom ? IdleScreenChoice.BuiltIn : IdleScreen, null);

    /// <summary>
    /// A missing value falls back to enabled, brightness 255, 60 fps, and MJPEG, partial updates
    /// and touch on.
    /// </summary>
    public static DisplaySettingsSnapshot FromSettings(DeviceSettings settings)
    {
        var idle = IdleScreenSelection.FromSettings(settings);
        return new DisplaySettingsSnapshot(
            settings?.DisplayEnabled ?? true,
            settings?.DisplayBrightness ?? 255,
            settings?.DisplayTargetFps ?? 60,
            settings?.DisplayMjpegEnabled ?? true,
            settings?.DisplayPartialUpdatesEnabled ?? true,
            settings?.TouchEnabled ?? true,
            settings?.SelectedDashboardLayoutId,
            idle.Choice,
            idle.CustomScreenId,
            settings?.SelectedDashboardColorwayId);
    }

    public DisplaySettingsSnapshot WithIdle(IdleScreenSelection selection) =>
        this with { IdleScreen = selection.Choice, CustomIdleScreenId = selection.CustomScreenId };

    public void WriteTo(DeviceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.DisplayEnabled = DisplayEnabled;
        settings.DisplayBrightness = Brightness;
        settings.DisplayTargetFps = TargetFps;
        settings.DisplayMjpegEnabled = MjpegEnabled;
        settings.DisplayPartialUpdatesEnabled = PartialUpdatesEnabled;
        settings.TouchEnabled = TouchEnabled;
        settings.SelectedDashboardLayoutId = DashboardLayoutId;
        settings.SelectedDashboardColorwayId = DashboardColorwayId;
        // Goes through IdleSelection, so a Custom choice lacking an id is written as BuiltIn.
        IdleSelection.WriteTo(settings);
    }
}
