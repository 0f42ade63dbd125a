namespace SimOs.Core.Dashboard.Popups;

/// <summary>
/// Manages the set of active popups.
/// </summary>
public interface IPopupManager
{
    /// <summary>
    /// Snapshot of currently active popups.
    /// </summary>
    IReadOnlyList<ActivePopup> ActivePopups { get; }

    /// <summary>
    /// Whether any popup is currently active.
    /// </summary>
    bool HasActivePopups { get; }

    /// <summary>
    /// Shows a popup.
    /// </summary>
    void ShowPopup(ActivePopup popup);

    /// <summary>
    /// Dismisses one popup by its unique id.
    /// </summary>
    void DismissPopup(string popupId);

    /// <summary>
    /// Dismisses every popup spawned from the given authored definition.
    /// </summary>
    void DismissPopupsByDefinitionId(string definitionId);

    /// <summary>
    /// Dismisses every popup of the given type.
    /// </summary>
    void DismissPopupsByType(PopupType type);

    /// <summary>
    /// Dismisses every active popup.
    /// </summary>
    void DismissAll();

    /// <summary>
    /// Periodic tick.
    /// </summary>
    void Update();

    /// <summary>
    /// Raised when the popup list changes.
    /// </summary>
    event Action<IReadOnlyList<ActivePopup>>? PopupsChanged;
}
