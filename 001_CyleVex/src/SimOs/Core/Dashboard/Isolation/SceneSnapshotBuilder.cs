/*
 * Gathers host-side popup, overlay, flag, cycle, preference, device and car-profile state into one
 * SceneSnapshot for the render slot. The constructor subscribes to the change event of each
 * manager that was supplied, and the handlers do nothing but increment a matching version counter.
 * Build copies the current lists and values alongside those counters, and Dispose detaches the
 * same handlers. A null manager is skipped everywhere, so its part of the snapshot stays empty or
 * default.
 */
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Host only. Reads the manager/property coordinator state on the host tick and gathers it into a
/// MessagePack snapshot for the render slot.
///
/// Versions replace event subscription across the isolation boundary. Producers raise their change
/// events; host-side handlers only bump integers. The slot compares versions at
/// the top of its tick and re-materializes lists only when the version changed.
/// </summary>
public sealed class SceneSnapshotBuilder : IDisposable
{
    private readonly IPopupManager? _popups;
    private readonly IOverlayManager? _overlays;
    private readonly IFlagIndicatorManager? _flags;

    /// <summary>
    /// Bumped with Interlocked.Increment and read with Volatile.Read in Build, so concurrent bumps
    /// are not lost.
    /// </summary>
    private int _popupVersion;
    private int _overlayVersion;
    private int _flagVersion;

    public SceneSnapshotBuilder(IPopupManager? popups, IOverlayManager? overlays, IFlagIndicatorManager? flags)
    {
        _popups = popups;
        _overlays = overlays;
        _flags = flags;

        if (_popups != null)
        {
            _popups.PopupsChanged += OnPopupsChanged;
        }

        if (_overlays != null)
        {
            _overlays.OverlayChanged += OnOverlayChanged;
        }

        if (_flags != null)
        {
            _flags.FlagChanged += OnFlagChanged;
        }
    }

    public SceneSnapshot Build(
        IReadOnlyDictionary<string, int> cycleStates,
        MeasurementPreferences? preferences,
        DeviceSnapshot device,
        CarProfileSnapshot? car)
    {
        ArgumentNullException.ThrowIfNull(cycleStates);
        ArgumentNullException.ThrowIfNull(device);

        // Runs before the version read and the popup copy, so any PopupsChanged it raises has
        // already bumped the version that goes out with this list.
        _popups?.Update();

        SceneSnapshot snapshot = new()
        {
            CycleStates = new Dictionary<string, int>(cycleStates, StringComparer.Ordinal),
            MeasurementPreferences = preferences ?? default,
            PopupVersion = Volatile.Read(ref _popupVersion),
            OverlayVersion = Volatile.Read(ref _overlayVersion),
            FlagVersion = Volatile.Read(ref _flagVersion),
            Device = device,
            CarProfile = car
        };

        snapshot.Popups = _popups == null ? [] : _popups.ActivePopups.ToArray();
        // From returns null for overlay types with no snapshot field; OfType drops those nulls, so
        // such an overlay is left out rather than sent.
        snapshot.Overlays = _overlays == null ? [] : _overlays.ActiveOverlays.Select(OverlaySnapshot.From!).OfType<OverlaySnapshot>().ToArray();

        // With no flag manager, Flag keeps its default and both activation fields stay null.
        if (_flags != null)
        {
            (FlagType flag, DateTimeOffset? activatedAt) = _flags.GetSnapshot();
            snapshot.Flag = flag;
            snapshot.FlagActivatedAt = activatedAt;
            snapshot.FlagActivatedTimestamp = _flags.FlagActivatedTimestamp;
        }

        return snapshot;
    }

    /// <summary>
    /// Detaches exactly the handlers the constructor attached, using the same null checks.
    /// </summary>
    public void Dispose()
    {
        if (_popups != null)
        {
            _popups.PopupsChanged -= OnPopupsChanged;
        }

        if (_overlays != null)
        {
            _overlays.OverlayChanged -= OnOverlayChanged;
        }

        if (_flags != null)
        {
            _flags.FlagChanged -= OnFlagChanged;
        }
    }

    private void OnPopupsChanged(IReadOnlyList<ActivePopup> _)
    {
        Interlocked.Increment(ref _popupVersion);
    }

    private void OnOverlayChanged(IOverlayState _)
    {
        Interlocked.Increment(ref _overlayVersion);
    }

    private void OnFlagChanged(FlagType _)
    {
        Interlocked.Increment(ref _flagVersion);
    }
}
