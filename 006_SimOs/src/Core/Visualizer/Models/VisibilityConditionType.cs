/*
 * Lists conditions for a region's visibility: always, clutch or encoder-push states, or a property
 * match.
 */
namespace SimOs.Core.Visualizer.Models;

public enum VisibilityConditionType
{
    Always,
    ClutchModeEnabled,
    ClutchModeDisabled,
    EncoderPushEnabled,
    EncoderPushDisabled,
    PropertyEquals
}
