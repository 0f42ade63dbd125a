using Size = System.Windows.Size;

namespace SimOs.Core.Dashboard.Overlays;

using SimOs.Models.Enums;

/// <summary>
/// Service for managing dashboard overlay popups that appear when input controls are used.
/// </summary>
public interface IDashboardOverlayService
{
    /// <summary>
    /// Shows an overlay displaying clutch bite point information.
    /// </summary>
    /// <param name="clutchMode">The current clutch mode (typically Dual).</param>
    /// <param name="bitePoint">The bite point value (0-100).</param>
    /// <param name="currentClutchPosition">The current clutch pedal position (0-100). Optional.</param>
    void ShowBitePointOverlay(ClutchMode clutchMode, double bitePoint, double currentClutchPosition = 0);

    /// <summary>
    /// Shows an overlay displaying the current clutch mode.
    /// </summary>
    /// <param name="clutchMode">The clutch mode to display.</param>
    void ShowClutchModeOverlay(ClutchMode clutchMode);

    /// <summary>
    /// Shows an overlay displaying a generic value.
    /// </summary>
    /// <param name="type">The type of overlay.</param>
    /// <param name="title">The overlay title (e.g., "Bite Point").</param>
    /// <param name="value">The main value to display.</param>
    /// <param name="unit">Optional unit string (e.g., "%").</param>
    void ShowValueOverlay(OverlayType type, string title, string value, string? unit = null);

    /// <summary>
    /// Shows an overlay displaying a numeric value with a range slider for spatial context.
    /// </summary>
    /// <param name="type">The type of overlay.</param>
    /// <param name="title">The overlay title (e.g., "Bite Point").</param>
    /// <param name="value">The formatted value for text display (e.g., "45.2").</param>
    /// <param name="currentValue">The current numeric value.</param>
    /// <param name="minValue">The minimum value of the range.</param>
    /// <param name="maxValue">The maximum value of the range.</param>
    /// <param name="unit">Optional unit string (e.g., "%").</param>
    void ShowValueOverlay(OverlayType type, string title, string value, double currentValue, double minValue, double maxValue, string? unit = null);

    /// <summary>
    /// Updates the clutch position shown by the currently active overlay without reloading the overlay.
    /// </summary>
    /// <param name="currentClutchPosition">The current clutch pedal position (0-100).</param>
    void UpdateClutchPosition(double currentClutchPosition);

    /// <summary>
    /// Dismisses the currently active overlay.
    /// </summary>
    void DismissOverlay();
}
