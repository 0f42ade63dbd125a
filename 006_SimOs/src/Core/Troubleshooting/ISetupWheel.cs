/*
 * Describes one wheel as setup checks see it: identity, adapter, LED and display capabilities, the
 * LED source mode, presenter suppression and manual override flags, plus async calls to read or
 * set the mode and restore the screen.
 */
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Models.Enums;

namespace SimOs.Core.Troubleshooting;

public interface ISetupWheel
{
    Guid Id { get; }
    string DisplayName { get; }
    WheelType WheelType { get; }
    IUsbDeviceAdapter Adapter { get; }
    bool HasLeds { get; }
    bool HasLedSource { get; }
    LedSourceMode LedSourceMode { get; }
    DisplayType DisplayType { get; }
    bool LedPresenterSuppressed { get; }
    bool DashboardPresenterSuppressed { get; }
    bool ManualLedOverrideActive { get; }

    Task<LedSourceMode> ReadLedSourceModeAsync(CancellationToken cancellationToken);
    Task SetLedSourceModeAsync(LedSourceMode mode);

    Task RestoreScreenForSimOsAsync();
}
