using LibUsbDfu;
using SimOs.Core.Logging;

namespace SimOs.Core.Devices.Programmers;

/// <summary>
/// DFU programmer that turns off file preprocessing and exposes Vid, Pid, FoundDevice and Device as
/// observable properties. Each property has a private setter routed through SetField, so only this
/// class changes them and PropertyChanged fires only on real changes.
/// </summary>
public class DfuDeviceProgrammer : DeviceProgrammerBase
{
    public DfuDeviceProgrammer(ILoggerAdapter<DfuDeviceProgrammer> logger) : base(logger)
    {
        ShouldPreprocessFile = false;
    }

    private int _vid;
    public int Vid
    {
        get => _vid;
        private set => SetField(ref _vid, value);
    }

    private int _pid;
    public int Pid
    {
        get => _pid;
        private set => SetField(ref _pid, value);
    }

    private bool _foundDevice;
    public bool FoundDevice
    {
        get => _foundDevice;
        private set => SetField(ref _foundDevice, value);
    }
    
    private Device? _device;
    public Device? Device { get => _device;
        private set => SetField(ref _device, value);
    }
}
