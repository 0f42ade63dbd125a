using SimOs.Core.Devices.Core;

namespace SimOs.Core.WheelCheck;

/// <summary>Enters a wheel's screen test pattern.</summary>
public interface IWheelCheckScreen
{
    /// <summary>Puts the wheel's screen into its test pattern and starts reporting touches.</summary>
    Task<IWheelCheckScreenSession> ShowTestPatternAsync(IUsbDeviceAdapter adapter, CancellationToken cancellationToken);
}
