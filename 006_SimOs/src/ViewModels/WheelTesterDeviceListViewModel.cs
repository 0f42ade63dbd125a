/*
 * Holds the device view model and USB device adapter for a wheel tester device list.
 * PropertyChanged is raised whenever either one is replaced with an unequal value.
 */
using SimOs.Core.Devices.Core;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SimOs.ViewModels
{
    public sealed class WheelTesterDeviceListViewModel : INotifyPropertyChanged
    {
        private IUsbDeviceAdapter _deviceAdapter;
        private DeviceViewModel _deviceViewModel;

        public WheelTesterDeviceListViewModel(DeviceViewModel deviceViewModel, IUsbDeviceAdapter deviceAdapter)
        {
            _deviceViewModel = deviceViewModel;
            _deviceAdapter = deviceAdapter;
        }

        public DeviceViewModel DeviceViewModel
        {
            get => _deviceViewModel;
            set => SetField(ref _deviceViewModel, value);
        }

        public IUsbDeviceAdapter DeviceAdapter
        {
            get => _deviceAdapter;
            set => SetField(ref _deviceAdapter, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with the type's default equality comparer. For example, assigning the same
        /// adapter instance again returns false and raises nothing. Otherwise the new value is
        /// stored first and then the change is raised under the caller's property name.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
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
}
