using System;
using SimOs.Core.Led.Gradient;
using Size = System.Windows.Size;

namespace SimOs.Core.Dashboard.Popups;

/// <summary>
/// Service for managing dashboard popup displays.
/// Popups are displayed as non-interactive overlays on the dashboard.
/// They appear for a specific duration and can be dismissed programmatically.
/// </summary>
public interface IDashboardPopupService
{
    /// <summary>
    /// Shows a flag warning popup.
    /// </summary>
    /// <param name="flagName">Name of the flag.</param>
    /// <param name="flagColor">Flag color.</param>
    void ShowFlag(string flagName, ArgbColor flagColor);

    /// <summary>
    /// Shows a penalty warning popup.
    /// </summary>
    /// <param name="penaltyType">Type of penalty.</param>
    /// <param name="detail">Optional penalty detail.</param>
    void ShowPenalty(string penaltyType, string? detail = null);

    /// <summary>
    /// Shows the pit limiter popup.
    /// </summary>
    void ShowPitLimiter();

    /// <summary>
    /// Hides the pit limiter popup.
    /// </summary>
    void HidePitLimiter();

    /// <summary>
    /// Shows a low fuel warning popup.
    /// </summary>
    /// <param name="lapsRemaining">Estimated laps of fuel remaining.</param>
    void ShowLowFuelWarning(double lapsRemaining);

    /// <summary>
    /// Shows a fastest lap popup.
    /// </summary>
    /// <param name="lapTime">Time of the fastest lap.</param>
    void ShowFastestLap(TimeSpan lapTime);

    /// <summary>
    /// Shows a personal best lap popup.
    /// </summary>
    /// <param name="lapTime">Time of the personal best lap.</param>
    void ShowPersonalBest(TimeSpan lapTime);

    /// <summary>
    /// Shows a position change popup.
    /// </summary>
    /// <param name="newPosition">New race position.</param>
    /// <param name="gained">True if position was gained, false if lost.</param>
    void ShowPositionChange(int newPosition, bool gained);

    /// <summary>
    /// Shows a flexible custom popup message.
    /// </summary>
    /// <param name="title">Custom popup title.</param>
    /// <param name="subtitle">Optional custom popup subtitle.</param>
    /// <param name="accentColor">Optional accent color.</param>
    /// <param name="durationMs">Optional duration override in milliseconds.</param>
    void ShowCustom(string title, string? subtitle = null, ArgbColor? accentColor = null, int? durationMs = 3000);

    /// <summary>
    /// Shows the tow status popup (persistent until <see cref="HideTow"/>).
    /// </summary>
    void ShowTow();

    /// <summary>
    /// Hides the tow status popup.
    /// </summary>
    void HideTow();

    /// <summary>
    /// Shows a required repair popup with the remaining time.
    /// </summary>
    /// <param name="timeRemaining">Remaining repair time in seconds.</param>
    void ShowRequiredRepair(float timeRemaining);

    /// <summary>
    /// Shows an optional repair popup with a countdown.
    /// </summary>
    /// <param name="timeRemaining">Countdown start in seconds.</param>
    void ShowOptionalRepair(float timeRemaining);

    /// <summary>
    /// Hides both repair popups.
    /// </summary>
    void HideRepairs();

    /// <summary>
    /// Dismisses all currently active flag popups.
    /// </summary>
    void DismissFlags();

    /// <summary>
    /// Dismisses all currently active popups.
    /// </summary>
    void DismissAll();
}
