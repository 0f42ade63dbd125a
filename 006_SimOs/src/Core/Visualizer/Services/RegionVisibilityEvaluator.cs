using System.Text.Json;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Visualizer.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Visualizer.Services;

/// <summary>
/// Decides from a region's visibility condition and the device's saved settings whether the
/// region is shown. Without settings every region is shown.
/// </summary>
public static class RegionVisibilityEvaluator
{
    public static bool ShouldShowRegion(DeviceRegion region, DeviceSettings? settings)
    {
        var condition = region.VisibilityCondition;
        if (condition == null || settings == null)
        {
            return true;
        }

        return condition.Type switch
        {
            VisibilityConditionType.ClutchModeEnabled => IsClutchEnabled(settings),
            VisibilityConditionType.ClutchModeDisabled => !IsClutchEnabled(settings),
            VisibilityConditionType.EncoderPushEnabled => settings.EncoderPushButtonActivationMode.HasValue,
            VisibilityConditionType.EncoderPushDisabled => !settings.EncoderPushButtonActivationMode.HasValue,
            VisibilityConditionType.PropertyEquals => PropertyEquals(settings, condition),
            _ => true
        };
    }

    private static bool IsClutchEnabled(DeviceSettings settings) =>
        settings.ClutchMode is { } mode && mode != ClutchMode.None && mode != ClutchMode.Unknown;

    private static bool PropertyEquals(DeviceSettings settings, RegionVisibilityCondition condition)
    {
        if (string.IsNullOrEmpty(condition.PropertyName))
        {
            return true;
        }

        var property = typeof(DeviceSettings).GetProperty(condition.PropertyName);
        if (property == null)
        {
            return true;
        }

        var actual = property.GetValue(settings)?.ToString();
        var expected = condition.ExpectedValue is JsonElement element
            ? element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText()
            : condition.ExpectedValue?.ToString();
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }
}
