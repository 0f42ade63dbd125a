/*
 * Presents a USB device adapter as a setup wheel, passing identity, wheel type, LED and dashboard
 * state, and the async LED-mode and screen-restore calls straight through to the adapter; only the
 * display name is kept apart, supplied by the caller.
 */
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Models.Enums;

namespace SimOs.Core.Troubleshooting;

internal sealed class SimOsSetupWheel : ISetupWheel
{
    private readonly SimOsUsbDeviceAdapter _adapter;
    private readonly string _displayName;

    public SimOsSetupWheel(SimOsUsbDeviceAdapter adapter, string displayName)
    {
        _adapter = adapter;
        _displayName = displayName;
    }

    /// <summary>
    /// Each property reads the adapter on every access, so values follow its current state rather
    /// than a snapshot taken at construction.
    /// </summary>
    public Guid Id => _adapter.Id;
    public string DisplayName => _displayName;
    public WheelType WheelType => _adapter.WheelType;
    public IUsbDeviceAdapter Adapter => _adapter;
    public LedSourceMode LedSourceMode => _adapter.LedSourceMode;
    /// <summary>
    /// A wheel whose adapter has no display capability reports None instead of null.
    /// </summary>
    public DisplayType DisplayType => _adapter.GetCapability<DisplayCapability>()?.DisplayType ?? DisplayType.None;
    public bool LedPresenterSuppressed => _adapter.LedPresenterSuppressed;
    public bool DashboardPresenterSuppressed => _adapter.DashboardPresenterSuppressed;
    public bool ManualLedOverrideActive => _adapter.ManualLedOverrideActive;

    public Task<LedSourceMode> ReadLedSourceModeAsync(CancellationToken cancellationToken) =>
        _adapter.ReadLedSourceModeAsync(cancellationToken);

    public Task SetLedSourceModeAsync(LedSourceMode mode) =>
        _adapter.SetLedSourceModeAsync(mode);

    public Task RestoreScreenForSimOsAsync() =>
        _adapter.RestoreDashboardPresenterForSimOsAsync();
}
