using SimOs.Core.Devices.Adapters;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Core.Devices.State;

/// <summary>
/// Keeps one recovery-reboot run per device, so the firmware page finds a run that is still going
/// when it is opened again. The reboot goes to the device's current simOS adapter.
/// </summary>
public sealed class RecoveryRebootService : IRecoveryRebootService
{
    private readonly IDeviceManagerService _deviceManager;
    private readonly TimeProvider _timeProvider;
    private readonly Dictionary<DeviceViewModel, RecoveryRebootRun> _runs = new();
    private readonly object _gate = new();

    public RecoveryRebootService(IDeviceManagerService deviceManager, TimeProvider? timeProvider = null)
    {
        _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public RecoveryRebootRun? FindRun(DeviceViewModel device)
    {
        lock (_gate)
            return _runs.GetValueOrDefault(device);
    }

    public RecoveryRebootRun Start(DeviceViewModel device)
    {
        ArgumentNullException.ThrowIfNull(device);
        lock (_gate)
        {
            if (_runs.TryGetValue(device, out var running) && running.Outcome is null)
                return running;
            var run = new RecoveryRebootRun(new DeviceTarget(_deviceManager, device), _timeProvider);
            _runs[device] = run;
            return run;
        }
    }

    public void Forget(RecoveryRebootRun run)
    {
        lock (_gate)
        {
            foreach (var (device, known) in _runs)
            {
                if (ReferenceEquals(known, run))
                {
                    _runs.Remove(device);
                    break;
                }
            }
        }
    }

    /// <summary>The device view model's connection state, and its adapter's restart into recovery.</summary>
    private sealed class DeviceTarget : IRecoveryRebootTarget
    {
        private readonly IDeviceManagerService _deviceManager;
        private readonly DeviceViewModel _device;

        public DeviceTarget(IDeviceManagerService deviceManager, DeviceViewModel device)
        {
            _deviceManager = deviceManager;
            _device = device;
            _device.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DeviceViewModel.ConnectionState))
                    ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public event EventHandler? ConnectionStateChanged;

        public DeviceConnectionState ConnectionState => _device.ConnectionState;

        public async Task<bool> SendRebootAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _deviceManager.GetUsbDeviceAdapterById(_device.AdapterId) is SimOsUsbDeviceAdapter adapter
                && await adapter.RestartIntoRecoveryAsync().ConfigureAwait(false);
        }
    }
}
