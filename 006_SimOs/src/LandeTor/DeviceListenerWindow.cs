using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LibUsbDotNet;
using Microsoft.Extensions.Logging;
using SimOs.Core.Devices.DeviceApis;
using SimOs.Core.Logging;
using SimOs.Core.Native;
using SimOs.Models;
using SimOs.Models.EventArgs;
using SimOs.Shared.Devices;
using Windows.Win32.UI.WindowsAndMessaging;

namespace LandeTor
{
    public class DeviceListenerWindow : Window
    {
        private readonly IDfuConnectAttemptTracker _dfuConnectAttempts;
        private readonly ILoggerAdapter<DeviceListenerWindow> _logger;

        // Constructor to initialize the device listener window
        public DeviceListenerWindow(
            List<DeviceListenerFilterDefinition> deviceListenerFilterDefinitions,
            ILoggerAdapter<DeviceListenerWindow> logger,
            IDfuConnectAttemptTracker? dfuConnectAttempts = null)
        {
            DeviceFilters = deviceListenerFilterDefinitions;
            _logger = logger;
            // When no tracker is passed in, a fresh tracker is used.
            _dfuConnectAttempts = dfuConnectAttempts ?? new DfuConnectAttemptTracker();

            // Every USB error raised through LibUsbDotNet is routed to LogUsbError.
            UsbDevice.UsbErrorEvent += (sender, args) => LogUsbError(args);

            // The window is borderless, zero-sized and absent from the taskbar. It exists only to
            // own an HWND that receives WM_DEVICECHANGE.
            this.WindowStyle = WindowStyle.None;
            this.Width = 0;
            this.Height = 0;
            this.ShowInTaskbar = false;

            // Subscribe to the Loaded event
            Loaded += OnLoaded;

            // Subscribe to the Unloaded event
            this.Unloaded += OnUnloaded;
        }

        // Property to store the list of device filter definitions
        public List<DeviceListenerFilterDefinition> DeviceFilters { get; set; }
        public event EventHandler<DeviceChangedEventArgs>? DeviceConnected;
        public event EventHandler<DeviceChangedEventArgs>? DeviceDisconnected;

        // Raised when a Remapper Bridge device appears or disappears.
        public event EventHandler? RemapperBridgeChanged;

        // Method to get the matching filter definition for a device instance ID
        public DeviceListenerFilterDefinition? GetMatchingFilter(string deviceInstanceId)
        {
            // A Remapper Bridge never matches a filter.
            if (TryGetUsbIdentity(deviceInstanceId, out var vendorId, out var productId)
                && RemapperBridgeIdentity.IsBridge(vendorId, productId))
            {
                // A bridge returns null even when a filter names its exact product ID.
                return null;
            }

            // Filters with a product ID are tried first, so they win over vendor-only filters for
            // the same device.
            var matchingFilter = DeviceFilters.Find(filter => filter.ProductId.HasValue && filter.Matches(deviceInstanceId));
            if (matchingFilter != null)
            {
                return matchingFilter;
            }

            // A device on this vendor identity that is not a known wheel is
            // matched against the filters without a product ID.
            if (!TryGetUsbIdentity(deviceInstanceId, out vendorId, out productId)
                || vendorId != 0x35F9
                || IxtadorWheelIdentity.TryIdentify(vendorId, productId, out _))
            {
                return null;
            }

            return DeviceFilters.Find(filter =>
                !filter.ProductId.HasValue
                && filter.Matches(deviceInstanceId));
        }

        // Method to check if a device instance ID matches any filter definition
        public bool MatchesAnyFilter(string deviceInstanceId) => GetMatchingFilter(deviceInstanceId) != null;

        // Called before the filter check so a filtered-out bridge is still reported.
        internal void NotifyIfRemapperBridge(string? deviceName)
        {
            if (TryGetUsbIdentity(deviceName, out var vendorId, out var productId)
                && RemapperBridgeIdentity.IsBridge(vendorId, productId))
            {
                // This is raised for both arrival and removal, with empty args. Subscribers cannot
                // tell which of the two happened.
                RemapperBridgeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void LogUsbError(object? error)
        {
            // A null error is logged with an empty message.
            var message = error?.ToString() ?? string.Empty;
            // A positive return ties the error to a DFU connect attempt. Such errors are logged at
            // debug level with the attempt number, and all others are logged as errors.
            var attemptNumber = _dfuConnectAttempts.RecordUsbError(message);
            if (attemptNumber > 0)
            {
                _logger.LogDebug(
                    "UsbDevice.UsbErrorEvent on DFU connect attempt {0}: {1}",
                    attemptNumber,
                    message);
                return;
            }

            _logger.LogError("UsbDevice.UsbErrorEvent: {0}", message);
        }

        internal static bool TryGetUsbIdentity(string? deviceInstanceId, out int vendorId, out int productId)
        {
            vendorId = 0;
            productId = 0;
            // The check short-circuits, so if no "vid_" is found, productId stays 0. For example,
            // "USB\VID_046D&PID_C24F" gives vendorId 0x046D and productId 0xC24F.
            return TryGetHexIdentifier(deviceInstanceId, "vid_", out vendorId)
                && TryGetHexIdentifier(deviceInstanceId, "pid_", out productId);
        }

        private static bool TryGetHexIdentifier(string? deviceInstanceId, string marker, out int value)
        {
            value = 0;
            // The marker match ignores case. A null ID gives -1, and the check below then fails
            // before the string is touched.
            var markerStart = deviceInstanceId?.IndexOf(marker, StringComparison.OrdinalIgnoreCase) ?? -1;
            var digitsStart = markerStart + marker.Length;
            // Exactly four characters after the marker are parsed as hex. Any characters after
            // those four are ignored. Fewer than four characters, or a non-hex character, return
            // false.
            return markerStart >= 0
                && deviceInstanceId!.Length >= digitsStart + 4
                && int.TryParse(
                    deviceInstanceId.AsSpan(digitsStart, 4),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out value);
        }

        // Event handler for the window's Loaded event
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Hiding keeps the HWND alive, so the notification registrations and the hook below
            // still work.
            Hide();
            
            RegisterHidDeviceNotification();
            RegisterDfuDeviceNotification();
            RegisterMediaDeviceNotification();

            // Subscribe to WM_DEVICECHANGE messages using HwndSource
            HwndSource hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // If no HwndSource is found, no hook is added, and no device messages are handled.
            hwndSource?.AddHook(WmDeviceChange);
        }

        // Event handler for the window's Unloaded event
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Get the window handle
            var handle = new WindowInteropHelper(this).Handle;
            // A zero handle means no hook was ever added, so there is nothing to remove.
            if (handle == nint.Zero) return; // Exit if handle is not valid

            // Unsubscribe from WM_DEVICECHANGE messages using HwndSource
            var hwndSource = HwndSource.FromHwnd(handle);
            hwndSource?.RemoveHook(WmDeviceChange);
        }

        // Method to handle WM_DEVICECHANGE messages
        private nint WmDeviceChange(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            try
            {
                return HandleDeviceChange(msg, wParam, lParam);
            }
            catch (Exception ex)
            {
                // Log the error with details
                _logger.LogError($"An error occurred while handling a device change message: {ex.Message}\r\nStack Trace:\r\n{ex.StackTrace}");

                // The handled flag stays false, so WPF's default processing of the message still
                // runs.
                return nint.Zero; // Return zero to avoid propagating the error
            }
        }

        // Method to handle WM_DEVICECHANGE messages
        private unsafe nint HandleDeviceChange(int msg, nint wParam, nint lParam)
        {
            // Every other message passes through untouched and returns zero.
            if (msg == RegistrationConstants.WM_DEVICECHANGE)
            {
                _logger.LogDebug($"Received WM_DEVICECHANGE with wParam: {wParam.ToInt32()}");

                if (wParam.ToInt32() == (int)EventSource.DeviceArrival ||
                    wParam.ToInt32() == (int)EventSource.DeviceRemoval)
                {
                    // lParam is only read as a broadcast header for arrival and removal messages.
                    // It is cast to the full interface structure only after the device type has
                    // been checked.
                    DEV_BROADCAST_HDR* header = (DEV_BROADCAST_HDR*)lParam;

                    if ((uint)header->dbch_devicetype == (uint)DeviceType.Interface)
                    {
                        DEV_BROADCAST_DEVICEINTERFACE_W* deviceInterface = (DEV_BROADCAST_DEVICEINTERFACE_W*)lParam;
                        string? rawDeviceId = NativeMethods.GetDeviceInstanceIdFromBroadcast(deviceInterface);
                        string? deviceInstanceId = ExtractDeviceInstanceIdFromPath(rawDeviceId);

                        _logger.LogDebug("Detected: {0}", deviceInstanceId);
                        // This must run before the filter check, because GetMatchingFilter returns
                        // null for a Remapper Bridge and the event would otherwise never fire.
                        NotifyIfRemapperBridge(rawDeviceId);

                        // Nothing is raised when no filters are configured. The bridge
                        // notification above still fires.
                        if (!string.IsNullOrEmpty(deviceInstanceId)
                            && DeviceFilters.Count > 0
                            && MatchesAnyFilter(deviceInstanceId))
                        {
                            DeviceListenerFilterDefinition? matchingFilter = GetMatchingFilter(deviceInstanceId);
                            // GetMatchingFilter is run a second time here. This guard keeps a null
                            // filter from reaching the event args.
                            if (matchingFilter == null) return nint.Zero;

                            switch (wParam.ToInt32())
                            {
                                case (int)EventSource.DeviceArrival:
                                    RaiseDeviceChange(
                                        DeviceConnected,
                                        new DeviceChangedEventArgs(rawDeviceId, matchingFilter, deviceInstanceId));
                                    break;
                                case (int)EventSource.DeviceRemoval:
                                    RaiseDeviceChange(
                                        DeviceDisconnected,
                                        new DeviceChangedEventArgs(rawDeviceId, matchingFilter, deviceInstanceId));
                                    break;
                            }
                        }

                    }
                    else if ((uint)header->dbch_devicetype == (uint)DeviceType.Port)
                    { 
                        var broadcastName = (DEV_BROADCAST_PORT_W*)lParam;

                        // DEV_BROADCAST_PORT_W begins with three 4-byte fields (size, device type,
                        // reserved), so the port name starts at byte offset 12.
                        nint namePtr = (nint)((byte*)broadcastName + 12);

                        // The name is read up to its terminating null character. For a port
                        // broadcast, the port name doubles as the instance ID that the filters are
                        // matched against.
                        var deviceName = new string(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((char*)namePtr));

                        var deviceInstanceId = deviceName;

                        _logger.LogDebug("Detected: {0}", deviceInstanceId);
                        NotifyIfRemapperBridge(deviceName);

                        if (!string.IsNullOrEmpty(deviceInstanceId)
                            && DeviceFilters.Count > 0
                            && MatchesAnyFilter(deviceInstanceId))
                        {
                            DeviceListenerFilterDefinition? matchingFilter = GetMatchingFilter(deviceInstanceId);
                            if (matchingFilter == null) return nint.Zero;

                            switch (wParam.ToInt32())
                            {
                                case (int)EventSource.DeviceArrival:
                                    RaiseDeviceChange(
                                        DeviceConnected,
                                        new DeviceChangedEventArgs(deviceName, matchingFilter, deviceInstanceId));
                                    break;
                                case (int)EventSource.DeviceRemoval:
                                    RaiseDeviceChange(
                                        DeviceDisconnected,
                                        new DeviceChangedEventArgs(deviceName, matchingFilter, deviceInstanceId));
                                    break;
                            }
                        }
                    }
                }
            }

            return nint.Zero;
        }

        private void RaiseDeviceChange(EventHandler<DeviceChangedEventArgs>? handlers, DeviceChangedEventArgs args)
        {
            if (handlers == null)
            {
                return;
            }

            // Each subscriber is called separately. One that throws is logged and does not stop
            // the others, and its exception does not reach the window hook.
            foreach (EventHandler<DeviceChangedEventArgs> subscriber in handlers.GetInvocationList())
            {
                try
                {
                    subscriber(this, args);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"A device change subscriber failed: {ex.Message}\r\nStack Trace:\r\n{ex.StackTrace}");
                }
            }
        }


        private static string? ExtractDeviceInstanceIdFromPath(string? devicePath)
        {
            // Null becomes empty, so the caller's IsNullOrEmpty check skips the message.
            if (string.IsNullOrEmpty(devicePath))
            {
                return string.Empty;
            }

            // Return the full device path as is
            return devicePath;
        }

        // Register for HID device notifications
        private void RegisterHidDeviceNotification()
        {
            // Get the interface class GUID for HID devices
            Guid hidGuid = NativeMethods.GetHidGuid();

            // Register for device notifications for HID devices
            RegisterDeviceNotification(hidGuid);
        }

        // Register for DFU device notifications
        private void RegisterDfuDeviceNotification()
        {
            // Get the interface class GUID for DFU devices
            Guid dfuGuid = new Guid("01105872-bf45-43be-8b67-3c0f2b8cf0d9");

            // Register for device notifications for DFU devices
            RegisterDeviceNotification(dfuGuid);
        }

        private void RegisterComPortNotification()
        {
            // Get the interface class GUID for COM ports
            Guid comPortGuid = new Guid("86E0D1E0-8089-11D0-9CE4-08003E301F73");

            RegisterDeviceNotification(comPortGuid);
        }

        // Register for media device notifications
        private void RegisterMediaDeviceNotification()
        {
            // Get the interface class GUID for media devices
            Guid mediaGuid = new Guid("1a8758aa-4297-4d87-80bd-56be721f66d0");

            // Register for device notifications for media devices
            RegisterDeviceNotification(mediaGuid);
        }

        // Register for device notifications for a given device class GUID
        private unsafe void RegisterDeviceNotification(Guid deviceClassGuid)
        {
            // Get the window handle
            var handle = new WindowInteropHelper(this).Handle;
            
            // Create a broadcast interface structure for the given device class GUID
            DEV_BROADCAST_DEVICEINTERFACE_W deviceInterface = NativeMethods.CreateDeviceBroadcastInterface(deviceClassGuid);

            // Register for device notifications
            NativeMethods.RegisterDeviceNotification(new(handle), &deviceInterface, REGISTER_NOTIFICATION_FLAGS.DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        // Register for device notifications for all interface classes
        private unsafe void RegisterAllDeviceNotification(Guid deviceClassGuid)
        {
            // Get the window handle
            var handle = new WindowInteropHelper(this).Handle;
            
            // Create a broadcast interface structure for the given device class GUID
            DEV_BROADCAST_DEVICEINTERFACE_W deviceInterface = NativeMethods.CreateDeviceBroadcastInterface(deviceClassGuid);

            // Register for device notifications
            NativeMethods.RegisterDeviceNotification(new(handle), &deviceInterface, REGISTER_NOTIFICATION_FLAGS.DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
        }
    }
}
