/*
 * Mirrors overlays from committed scene snapshots: Apply converts each OverlaySnapshot to a state,
 * replaces the held array, and raises OverlayChanged with the first overlay only when the overlay
 * version changes. ActiveOverlay, ActiveOverlays and IsOverlayVisible all read that same array.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Overlays;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Read-only overlay projection over committed form snapshots.
/// </summary>
public sealed class SnapshotOverlayManager : IOverlayManager
{
    /// <summary>
    /// Replaced whole on each Apply instead of mutated, so a list already handed out by
    /// ActiveOverlays keeps its earlier contents.
    /// </summary>
    private IOverlayState[] _overlays = Array.Empty<IOverlayState>();
    private int _version;

    /// <inheritdoc />
    public event Action<IOverlayState?>? OverlayChanged;

    /// <inheritdoc />
    public IOverlayState? ActiveOverlay => _overlays.Length > 0 ? _overlays[0] : null;

    /// <inheritdoc />
    public IReadOnlyList<IOverlayState> ActiveOverlays => _overlays;

    /// <inheritdoc />
    public bool IsOverlayVisible => _overlays.Length > 0;

    /// <summary>Applies one consistent scene snapshot.</summary>
    public void Apply(SceneSnapshot scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        _overlays = ToStates(scene.Overlays);
        // The array is replaced before this check, so a snapshot with an equal version still
        // refreshes the overlays silently.
        if (scene.OverlayVersion == _version)
        {
            return;
        }

        _version = scene.OverlayVersion;
        OverlayChanged?.Invoke(ActiveOverlay);
    }

    /// <inheritdoc />
    public void ShowOverlay(IOverlayState state)
    {
    }

    /// <inheritdoc />
    public void UpdateOverlay(IOverlayState state)
    {
    }

    /// <inheritdoc />
    public void DismissOverlay()
    {
    }

    /// <inheritdoc />
    public void DismissOverlay(OverlayType type)
    {
    }

    /// <inheritdoc />
    public void ResetTimer()
    {
    }

    private static IOverlayState[] ToStates(OverlaySnapshot[]? overlays)
    {
        if (overlays is null || overlays.Length == 0)
        {
            return Array.Empty<IOverlayState>();
        }

        var states = new List<IOverlayState>(overlays.Length);
        foreach (var overlay in overlays)
        {
            // Null entries and snapshots whose ToState yields null are dropped, so three snapshots
            // with one null produce two states.
            var state = overlay?.ToState();
            if (state is not null)
            {
                states.Add(state);
            }
        }

        return states.ToArray();
    }
}
