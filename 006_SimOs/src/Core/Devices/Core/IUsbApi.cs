using System;
using System.ComponentModel;
using System.Threading.Tasks;

using SimOs.Models.Data;
using SimOs.Models.Data.Hex;
using SimOs.Models.Enums;
using SimOs.Models.Events;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Adapters are our abstraction layer to a device implementation, so we are not dependent on one or another implementation
/// </summary>
public interface IUsbApi : IDisposable, INotifyPropertyChanged
{
    // Hooks
    event Func<UsbDeviceAdapterEventArgs, Task>? DeviceInitialized;
    /// <summary>
    /// Handlers are awaited, so a slow handler delays the event source.
    /// </summary>
    event Func<UsbDeviceDisconnectedEventArgs, Task>? DeviceDisconnected;

    // Operations
    Task InitializeAsync();
    Task StartListeningAsync();
    Task QueryDevicesAsync();
}
