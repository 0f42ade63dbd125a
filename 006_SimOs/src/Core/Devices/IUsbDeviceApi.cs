/*
 * ConnectAsync and DisconnectAsync report success as a bool, while ReadAsync and WriteAsync return
 * a UsbCommandResult and take an optional cancellation token; property changes are announced
 * through INotifyPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Models;

namespace SimOs.Core.Devices;

/// <summary>Low-level connection to one USB device: connect, disconnect, read and write.</summary>
public interface IUsbDeviceApi : INotifyPropertyChanged, IDisposable
{
    bool IsConnected { get; }
    /// <summary>
    /// Nullable, so callers must allow for a device whose vendor or product ID is not available.
    /// </summary>
    uint? VendorId { get; }
    uint? ProductId { get; }
    string SerialNumber { get; }
    string DeviceId { get; }
    Task<bool> ConnectAsync();
    Task<bool> DisconnectAsync();
    Task<UsbCommandResult> ReadAsync(CancellationToken cancellationToken = default);
    Task<UsbCommandResult> WriteAsync(byte[] body, bool writeRaw = false, CancellationToken cancellationToken = default);
}
