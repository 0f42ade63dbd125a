/*
 * Settings for moving between dashboard screens: button and swipe cycling are on by default, and
 * automatic rotation is off with a 10-second interval.
 */
namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Screen cycling configuration.
/// </summary>
public sealed record ScreenCycleConfig
{
    public bool ButtonCycleEnabled { get; init; } = true;
    public bool TouchSwipeEnabled { get; init; } = true;
    public bool AutoRotateEnabled { get; init; }
    public int AutoRotateIntervalMs { get; init; } = 10_000;
}
