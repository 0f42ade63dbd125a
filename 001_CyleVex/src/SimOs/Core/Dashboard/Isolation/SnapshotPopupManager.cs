/*
 * Mirrors popups from committed scene snapshots: Apply stores the snapshot's popup array,
 * substituting an empty one for null, and raises PopupsChanged with it only when the popup version
 * differs from the last one seen.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Popups;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Read-only popup projection over committed form snapshots.
/// </summary>
public sealed class SnapshotPopupManager : IPopupManager
{
    private ActivePopup[] _popups = Array.Empty<ActivePopup>();
    /// <summary>
    /// Starts at 0, so a first snapshot whose PopupVersion is 0 stores its popups without raising
    /// PopupsChanged.
    /// </summary>
    private int _version;

    /// <inheritdoc />
    public event Action<IReadOnlyList<ActivePopup>>? PopupsChanged;

    /// <inheritdoc />
    public IReadOnlyList<ActivePopup> ActivePopups => _popups;

    /// <inheritdoc />
    public bool HasActivePopups => _popups.Length > 0;

    /// <summary>Applies one consistent scene snapshot.</summary>
    public void Apply(SceneSnapshot scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // The snapshot's array is held and exposed through ActivePopups as is, with no copy made
        // here.
        _popups = scene.Popups ?? Array.Empty<ActivePopup>();
        if (scene.PopupVersion == _version)
        {
            return;
        }

        _version = scene.PopupVersion;
        PopupsChanged?.Invoke(_popups);
    }

    /// <inheritdoc />
    public void ShowPopup(ActivePopup popup)
    {
    }

    /// <inheritdoc />
    public void DismissPopup(string popupId)
    {
    }

    /// <inheritdoc />
    public void DismissPopupsByDefinitionId(string definitionId)
    {
    }

    /// <inheritdoc />
    public void DismissPopupsByType(PopupType type)
    {
    }

    /// <inheritdoc />
    public void DismissAll()
    {
    }

    /// <inheritdoc />
    public void Update()
    {
    }
}
