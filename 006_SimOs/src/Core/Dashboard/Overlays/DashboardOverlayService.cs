/*
 * Builds overlay state records stamped with the current UTC time and hands them to the overlay
 * manager for display. It keeps the last bite-point state it showed, so clutch-position updates
 * can publish modified copies of it while that overlay is active. Dismissing through this service
 * clears the stored state and closes the overlay.
 */
using Microsoft.Extensions.Logging;
using SimOs.Core.Dashboard.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Dashboard.Overlays;

/// <summary>
/// Service for triggering dashboard overlays from telemetry events.
/// Implements automatic overlay triggering for HydraulicCoupling mode.
/// </summary>
[SimOs.ServiceRegistration(SimOs.Lifetime.Singleton, ServiceType = typeof(IDashboardOverlayService))]
public sealed class DashboardOverlayService : IDashboardOverlayService
{
    private readonly IOverlayManager _overlayManager;
    /// <summary>
    /// Set only by ShowBitePointOverlay and cleared only by this service's DismissOverlay.
    /// </summary>
    private BitePointOverlayState? _currentBitePointState;

    public DashboardOverlayService(IOverlayManager overlayManager)
    {
        _overlayManager = overlayManager;
    }

    public void ShowBitePointOverlay(ClutchMode clutchMode, double bitePoint, double currentClutchPosition = 0)
    {
        _currentBitePointState = new BitePointOverlayState
        {
            ClutchMode = clutchMode,
            BitePoint = bitePoint,
            CurrentClutchPosition = currentClutchPosition,
            ActivatedAt = DateTimeOffset.UtcNow,
        };
        _overlayManager.ShowOverlay(_currentBitePointState);
    }

    public void ShowClutchModeOverlay(ClutchMode clutchMode)
    {
        var state = new ClutchModeOverlayState
        {
            ClutchMode = clutchMode,
            ActivatedAt = DateTimeOffset.UtcNow
        };
        _overlayManager.ShowOverlay(state);
    }

    /// <summary>
    /// Leaves CurrentValue and the bounds unset. The input router's value buttons then treat the
    /// value as 0 and apply no clamping.
    /// </summary>
    public void ShowValueOverlay(OverlayType type, string title, string value, string? unit = null)
    {
        var state = new SimpleValueOverlayState
        {
            Type = type,
            Title = title,
            Value = value,
            Unit = unit,
            ActivatedAt = DateTimeOffset.UtcNow
        };
        _overlayManager.ShowOverlay(state);
    }

    /// <summary>
    /// The display text is taken as given and not derived from currentValue.
    /// </summary>
    public void ShowValueOverlay(OverlayType type, string title, string value, double currentValue, double minValue, double maxValue, string? unit = null)
    {
        var state = new SimpleValueOverlayState
        {
            Type = type,
            Title = title,
            Value = value,
            Unit = unit,
            CurrentValue = currentValue,
            MinValue = minValue,
            MaxValue = maxValue,
            ActivatedAt = DateTimeOffset.UtcNow
        };
        _overlayManager.ShowOverlay(state);
    }

    public void UpdateClutchPosition(double currentClutchPosition)
    {
        // The check on the active overlay type keeps a stored but no longer shown bite-point state
        // from being pushed back onto the screen.
        if (_currentBitePointState != null)
        {
            // Only update if bite point overlay is currently active
            if (_overlayManager.ActiveOverlay?.Type == OverlayType.BitePoint)
            {
                _currentBitePointState = _currentBitePointState with { CurrentClutchPosition = currentClutchPosition };
                _overlayManager.UpdateOverlay(_currentBitePointState);
                // Restarting the timer keeps the overlay open while the clutch keeps moving.
                _overlayManager.ResetTimer();
            }
        }
    }

    public void DismissOverlay()
    {
        _currentBitePointState = null;
        _overlayManager.DismissOverlay();
    }
}
