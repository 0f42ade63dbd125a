using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Vortice.DirectInput;

using SimOs.Core.Devices.Joysticks;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// A joystick this application has claimed for input, surfaced to the orchestrator and the UI through
/// its event and binding surface.
/// </summary>
public interface IJoystickDevice : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Raw axis values come paired with their percentage forms.
    /// </summary>
    bool Connected { get; }
    int Clutch1 { get; }
    int Clutch1Percent { get; }
    int Clutch2 { get; }
    int Clutch2Percent { get; }
    int RotZ { get; }
    int RotZPercent { get; }
    int Z { get; }
    int ZPercent { get; }
    int ButtonCount { get; }
    int AxeCount { get; }
    int PovCount { get; }
    /// <summary>
    /// Clutch mode, master clutch and OS type are settable so callers can push configuration to the
    /// joystick.
    /// </summary>
    ClutchMode ClutchMode { get; set; }
    Clutch MasterClutch { get; set; }
    DeviceOsType OsType { get; set; }
    LiveJoystickInput Live { get; }
    /// <summary>
    /// Handlers receive the offset and new value and are awaited as tasks.
    /// </summary>
    event Func<JoystickOffset, int, Task>? ButtonStateChanged;
    event Func<JoystickOffset, int, Task>? PovStateChanged;
    Task ConnectAsync();
    Task DisconnectAsync();
    /// <summary>
    /// Needs the window handle and the product and vendor ids to claim the joystick.
    /// </summary>
    Task InitializeAsync(IntPtr windowHandle, int productId, int vendorId);
}
