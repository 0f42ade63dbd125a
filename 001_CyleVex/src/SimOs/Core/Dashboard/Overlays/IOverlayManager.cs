namespace SimOs.Core.Dashboard.Overlays;

/// <summary>
/// Manages the set of active overlay notifications. Multiple overlays may be
/// visible simultaneously.
/// </summary>
public interface IOverlayManager
{
    /// <summary>
    /// Gets the most recently shown overlay, or null if no overlays are visible.
    /// </summary>
    IOverlayState? ActiveOverlay { get; }

    /// <summary>
    /// Gets all visible overlays.
    /// </summary>
    IReadOnlyList<IOverlayState> ActiveOverlays { get; }

    /// <summary>
    /// Gets whether any overlay is currently visible.
    /// </summary>
    bool IsOverlayVisible { get; }

    /// <summary>
    /// Shows a new overlay.
    /// </summary>
    void ShowOverlay(IOverlayState state);

    /// <summary>
    /// Updates an already-visible overlay in place.
    /// </summary>
    void UpdateOverlay(IOverlayState state);

    /// <summary>
    /// Dismisses every visible overlay.
    /// </summary>
    void DismissOverlay();

    /// <summary>
    /// Dismisses the visible overlay of the given type, if any.
    /// </summary>
    void DismissOverlay(OverlayType type);

    /// <summary>
    /// Restarts the display timer of the most recently shown overlay.
    /// </summary>
    void ResetTimer();

    /// <summary>
    /// Fires whenever the overlays change.
    /// </summary>
    event Action<IOverlayState>? OverlayChanged;
}
