using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Media;

using SimOs.Models.Enums;

using SimOs.Core.Devices.State;

namespace SimOs.ViewModels;

public partial class DeviceViewModel : ObservableObject
{
    /// <summary>
    /// With a clock at 12:00, ExpectPlannedReconnect sets the deadline to 12:10. Each DFU state, or
    /// each drop inside the window, pushes it another ten minutes out.
    /// </summary>
    public static readonly TimeSpan PlannedDfuReconnectWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Swappable so the reconnect window can be driven by a controlled clock.
    /// </summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    private DateTimeOffset? _plannedDfuUntil;

    /// <summary>
    /// Declares that this device's current wheel session is expected to end
    /// through normal SDK DFU/reset. Lasts until the next AppMode connection.
    /// </summary>
    public void ExpectPlannedReconnect() => _plannedDfuUntil = Clock.GetUtcNow() + PlannedDfuReconnectWindow;

    /// <summary>
    /// Clears any planned-reconnect exemption (e.g. when a wheel in DFU fails to
    /// exit, so the next connection is recorded as unplanned).
    /// </summary>
    public void CancelPlannedReconnect() => _plannedDfuUntil = null;

    [ObservableProperty]
    private ImageSource? source;
    [ObservableProperty]
    private ImageSource? logo;
    [ObservableProperty]
    private double logoHeight = 36;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? userAssignedName;
    [ObservableProperty]
    private DateTime? lastSeen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedWheelName))]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? name;

    [ObservableProperty]
    private string? description;

    [ObservableProperty]
    private bool connected;

    [ObservableProperty]
    private string? _deviceUuid;

    [ObservableProperty]
    private string _link;

    /// <summary>
    /// Bluetooth adapter id
    /// </summary>
    [ObservableProperty]
    Guid _adapterId;

    [ObservableProperty]
    private string? _deviceId;

    [ObservableProperty]
    private string? _menuItemId;

    [ObservableProperty]
    private Guid? _persistentId;

    [ObservableProperty]
    private string? usbTreePath;

    [ObservableProperty]
    private DeviceConnectionState _connectionState = DeviceConnectionState.NotConnected;

    /// <summary>
    /// Count of transitions into ConnectedAppMode within this device instance.
    /// </summary>
    public int AppModeConnectionCount { get; private set; }

    /// <summary>
    /// Count of AppMode connections not covered by a planned-reconnect window
    /// (i.e. arriving from a non-AppMode state without an announced DFU reset).
    /// </summary>
    public int UnplannedReconnectCount { get; private set; }

    /// <summary>
    /// Runs on every ConnectionState change. A DFU state opens or renews the planned window, and
    /// ConnectedAppMode closes it and updates the counters. Every other state leaves the counters
    /// untouched.
    /// </summary>
    partial void OnConnectionStateChanged(DeviceConnectionState oldValue, DeviceConnectionState newValue)
    {
        var now = Clock.GetUtcNow();
        // Read once, before the window is renewed below, so the unplanned test uses the window as
        // it stood when the change arrived. The bound is inclusive: a change exactly at the
        // deadline still counts as planned.
        var inPlanned = _plannedDfuUntil is { } until && now <= until;

        // A wheel in DFU mode is expected to come back as AppMode through normal
        // SDK reset recovery; renew the window so that reconnect is not counted
        // as a surprise disconnect.
        if ((newValue is DeviceConnectionState.ConnectedDfuMode or DeviceConnectionState.ConnectedFirmwareDfuMode ||
            (inPlanned && newValue is DeviceConnectionState.Disconnected or DeviceConnectionState.Reconnecting)))
        {
            ExpectPlannedReconnect();
        }

        if (newValue != DeviceConnectionState.ConnectedAppMode)
            return;

        // Any AppMode arrival ends the exemption, so a later drop needs a fresh
        // ExpectPlannedReconnect to be excused.
        _plannedDfuUntil = null;
        // The first AppMode connection is never unplanned. Arrivals from NotConnected,
        // Disconnected or Reconnecting outside a window are counted; a Transitioning state put
        // back to AppMode is not a reconnect.
        if (AppModeConnectionCount > 0 && oldValue is DeviceConnectionState.NotConnected or DeviceConnectionState.Disconnected or DeviceConnectionState.Reconnecting && !inPlanned)
            UnplannedReconnectCount++;
        AppModeConnectionCount++;
    }
    [ObservableProperty]
    private bool isUnidentifiedDfuDevice;

    [ObservableProperty]
    private bool isPositionalMatch;

    [ObservableProperty]
    private WheelType? wheelType;

    [NotifyPropertyChangedFor(nameof(FormattedWheelName))]
    [ObservableProperty]
    private bool isUpdateAvailable;

    [ObservableProperty]
    private FirmwareCheckStatus firmwareCheckStatus = FirmwareCheckStatus.Unknown;

    /// <summary>
    /// Monotonic counter incremented on every wheel capability change (add, remove, move,
    /// rebind, IsUnidentified/IsPositionalMatch transitions).
    /// </summary>
    [ObservableProperty]
    private int _capabilityRevision;

    /// <summary>
    /// A user-assigned name wins over the device name. The declared type is nullable, but this
    /// never returns null.
    /// </summary>
    public string? DisplayName => UserAssignedName ?? Name ?? "Unknown Device";

    /// <summary>
    /// With Name "Alpha" and an update available this gives "Alpha *Update Available". A null Name
    /// gives an empty string, not the "Unknown Device" fallback used by DisplayName.
    /// </summary>
    public string? FormattedWheelName
    {
        get
        {
            if (!IsUpdateAvailable)
                return Name ?? string.Empty;

            return (Name ?? string.Empty) + " *Update Available";
        }
    }

    /// <summary>
    /// Re-raises <see cref="System.ComponentModel.INotifyPropertyChanged"/> for every observable property on
    /// this device, so bindings against the live instance refresh after an in-place
    /// rebind. Property names follow the source generator's casing convention
    /// (PascalCase from field names).
    /// </summary>
    public void NotifyAllPropertiesChanged()
    {
        // Covers only the properties listed here. Link, DeviceId, MenuItemId, PersistentId,
        // UsbTreePath, Source-only consumers of WheelType and the reconnect counters are not
        // re-raised.
        OnPropertyChanged(nameof(Source));
        OnPropertyChanged(nameof(Logo));
        OnPropertyChanged(nameof(LogoHeight));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Connected));
        OnPropertyChanged(nameof(DeviceUuid));
        OnPropertyChanged(nameof(AdapterId));
        OnPropertyChanged(nameof(ConnectionState));
        OnPropertyChanged(nameof(IsUnidentifiedDfuDevice));
        OnPropertyChanged(nameof(IsPositionalMatch));
        OnPropertyChanged(nameof(UserAssignedName));
        OnPropertyChanged(nameof(LastSeen));
        OnPropertyChanged(nameof(FirmwareCheckStatus));
        OnPropertyChanged(nameof(CapabilityRevision));
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(FormattedWheelName));
        OnPropertyChanged(nameof(DisplayName));
    }
}
