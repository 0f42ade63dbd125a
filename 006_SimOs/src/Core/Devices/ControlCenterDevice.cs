/*
 * Wraps an optional USB device adapter and exposes a text connection status derived from it.
 * Setting Device raises change notices for both Device and ConnectionStatus, and disposing
 * disposes whichever adapter is current at that moment.
 */
using global::SimOs.Core.Devices.Core;

using System.Runtime.CompilerServices;
using System.Text;
using System.ComponentModel;

namespace SimOs.Core.Devices;

public class ControlCenterDevice : IControlCenterDevice, INotifyPropertyChanged, IDisposable
{
    private bool _disposed;
    private IUsbDeviceAdapter? _device;

    public IUsbDeviceAdapter? Device
    {
        get => _device;
        set
        {
            if (Equals(value, _device))
            {
                return;
            }

            // SetField takes "Device" as the property name from this setter; ConnectionStatus is
            // raised as well because it is computed from the adapter.
            if (this.SetField(ref _device, value))
            {
                OnPropertyChanged(nameof(ConnectionStatus));
            }
        }
    }

    public string ConnectionStatus
    {
        get
        {
            StringBuilder sb = new();

            if (Device == null)
            {
                sb.Append("Not Connected");

                return sb.ToString();
            }

            // Connected with a joystick gives "Connected", connected with a null Joystick gives
            // "Connected without Joystick", otherwise "Not Connected".
            sb.Append($"{(Device.IsConnected ? Device.Joystick == null ? "Connected without Joystick" : "Connected" : "Not Connected")}");

            return sb.ToString();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Guarded by _disposed so repeat calls do nothing; the adapter is disposed only on the
    /// explicit Dispose path.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
        if (_disposed)
        {
            return;
        }

        if (isDisposing)
        {
            Device?.Dispose();
        }

        _disposed = true;
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises nothing when the new value equals the old one under the default
    /// comparer.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);

        return true;
    }
}
