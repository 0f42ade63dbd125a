/*
 * Wraps an injected Hid.Net HID device behind IUsbDeviceApi, tracking a connected flag and raising
 * property-change notifications for the device's identifiers. ConnectAsync must succeed before
 * ReadAsync or WriteAsync do anything. Those two return a failed UsbCommandResult instead of
 * throwing, and they clear the flag when called while the device is unusable. DisconnectAsync
 * closes the device, and Dispose clears the flag, disposes the device and makes later calls fail.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Device.Net;
using Hid.Net;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.Devices.DeviceApis;

public sealed class HidNetUsbDeviceApi : IUsbDeviceApi, INotifyPropertyChanged, IDisposable
{
    #region Private Fields
    
    private readonly ILoggerAdapter<HidNetUsbDeviceApi> _logger;
    
    #endregion
    
    #region Public Properties
    
    private IHidDevice Device
    {
        get => _device;
        // Init-only, so the device is fixed after construction; the identifier properties read
        // through it, hence their notifications.
        init
        {
            if (Equals(value, _device)) return;
            
            _device = value;
            
            OnPropertyChanged(nameof(Device));
            OnPropertyChanged(nameof(VendorId));
            OnPropertyChanged(nameof(ProductId));
            OnPropertyChanged(nameof(SerialNumber));
            OnPropertyChanged(nameof(DeviceId));
        }
    }
    
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (value == _isConnected) return;
            
            _isConnected = value;
            OnPropertyChanged();
        }
    }

    public uint? VendorId => Device?.ConnectedDeviceDefinition?.VendorId;
    
    public uint? ProductId => Device?.ConnectedDeviceDefinition?.ProductId;
    
    public string SerialNumber => Device?.ConnectedDeviceDefinition?.SerialNumber ?? string.Empty;
    
    public string DeviceId => Device?.DeviceId ?? string.Empty;

    #endregion

    #region Constructor

    public HidNetUsbDeviceApi(IHidDevice device, ILoggerAdapter<HidNetUsbDeviceApi> logger)
    {
        Device = device;
        
        _logger = logger;
    }
    
    #endregion

    #region Device Control Methods

    public async Task<bool> ConnectAsync()
    {
        if (_disposed || Device == null)
        {
            IsConnected = false;
            _logger.LogInformation("Connect failed, device unavailable.");
            return false;
        }
        
        // An exception from InitializeAsync is not caught here and reaches the caller.
        await Device.InitializeAsync();
        
        OnPropertyChanged(nameof(VendorId));
        OnPropertyChanged(nameof(ProductId));
        OnPropertyChanged(nameof(SerialNumber));
        OnPropertyChanged(nameof(DeviceId));
        
        _logger.LogInformation($"Connect {(Device?.IsInitialized ?? false ? "Successful" : "Failed")}.");
        // The flag mirrors IsInitialized, so a device that fails to initialize without throwing
        // yields false.
        return IsConnected = Device.IsInitialized;
    }

    public Task<bool> DisconnectAsync()
    {
        // Disconnecting while not connected counts as success, even after disposal.
        if (!IsConnected) return Task.FromResult(true);
        
        if (_disposed || Device == null)
        {
            IsConnected = false;
            _logger.LogInformation("Disconnect failed, device unavailable.");
            return Task.FromResult(false);
        }

        Device.Close();
        IsConnected = false;
        
        return Task.FromResult(true);
    }
    #endregion

    #region Usb Command Methods

    public async Task<UsbCommandResult> ReadAsync(CancellationToken cancellationToken = new())
    {
        if (_disposed || Device == null || !IsConnected)
        {
            IsConnected = false;
            return new UsbCommandResult(false, error: "Device Unavailable.");
        }
        
        TransferResult result;
        
        #region Wrap Read
        
        try
        {
            result = await Device.ReadAsync(cancellationToken);
        }
        catch (Exception e)
        {
            // Read errors are logged with their stack trace and returned in the result rather than
            // rethrown.
            _logger.LogError(e.Message + "\r\nStack Trace:\r\n" + e.StackTrace);
            return new UsbCommandResult(false, error: e.Message);
        }
        
        #endregion
        
        // The first received byte is dropped, so a 65-byte transfer yields 64 bytes.
        return new UsbCommandResult(true, result.Data[1..]);
    }

    public async Task<UsbCommandResult> WriteAsync(byte[] body, bool writeRaw = false, CancellationToken cancellationToken = new())
    {
        if (_disposed || Device == null || !IsConnected)
        {
            IsConnected = false;
            return new UsbCommandResult(false, error: "Device Unavailable.");
        }

        #region Wrap Write
        
        try
        {
            // Index 0 of body is ignored, index 1 is the report ID and the rest is the report
            // data. For example, {0x00, 0x05, 0xAA, 0xBB} sends report 5 with {0xAA, 0xBB}. A body
            // shorter than two bytes throws inside the try and comes back as a failed result.
            await Device.WriteReportAsync(body[2..], body[1]);
        }
        catch (Exception e)
        {
            // The last Win32 error code is captured and logged alongside the exception.
            var error = new Win32Exception(Marshal.GetLastWin32Error());
            _logger.LogError($"{e.Message}\r\nStack Trace:\r\n{e.StackTrace}\r\n\r\nWin32Exception: {error.Message}\r\nStack Track:\r\n{error.StackTrace}");
            return new UsbCommandResult(false, error: e.Message);
        }
        
        #endregion
        
        return new UsbCommandResult(true);
    }

    #endregion
    
    #region IDisposable & INotifyPropertyChanged Implementation
    
    private bool _disposed;
    private bool _isConnected;
    private readonly IHidDevice _device;

    public void Dispose()
    {
        // Repeat calls return without touching the device.
        if (_disposed) return;
        
        // The flag is cleared before the device is disposed, so listeners see the disconnect.
        IsConnected = false;
        Device?.Dispose();
        
        _disposed = true;
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;
    
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    #endregion
}
