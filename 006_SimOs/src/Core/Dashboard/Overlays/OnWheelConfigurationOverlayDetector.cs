using System.ComponentModel;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Dashboard.Overlays;

/// <summary>
/// Shows the clutch overlays while the wheel is configured from its own controls: the bite-point
/// overlay follows the clutch paddle while on-wheel configuration is active, and a change of the
/// device's clutch mode shows the clutch-mode overlay. Either shows only when the layout defines it.
/// </summary>
public sealed class OnWheelConfigurationOverlayDetector : IDisposable
{
    private readonly IOverlayManager _overlayManager;
    private readonly Func<OverlayType, OverlayDefinition?> _overlayResolver;
    private UsbDeviceAdapterBase? _adapter;
    private IDisposable? _watch;
    private volatile bool _bitePointShown;
    private bool _disposed;

    public OnWheelConfigurationOverlayDetector(IOverlayManager overlayManager, Func<OverlayType, OverlayDefinition?> overlayResolver)
    {
        _overlayManager = overlayManager;
        _overlayResolver = overlayResolver;
    }

    /// <summary>Follows <paramref name="adapter"/>; a null adapter only detaches.</summary>
    public void AttachDevice(IUsbDeviceAdapter? adapter)
    {
        DetachDevice();
        if (_disposed)
            return;
        _adapter = adapter as UsbDeviceAdapterBase;
        if (_adapter is not null)
            _adapter.PropertyChanged += OnDevicePropertyChanged;
        // The adapter reports on-wheel configuration only while someone watches it.
        _watch = (adapter as IOnWheelConfigurationWatch)?.WatchOnWheelConfiguration();
    }

    /// <summary>Called once per frame with the clutch paddle position.</summary>
    public void ProcessFrame(double clutchPosition)
    {
        var adapter = _adapter;
        var active = adapter is SimOsUsbDeviceAdapter simOs && simOs.IsOnWheelConfigurationActive;
        if (!active)
        {
            if (_bitePointShown)
            {
                _bitePointShown = false;
                _overlayManager.DismissOverlay(OverlayType.BitePoint);
            }
            return;
        }

        var definition = _overlayResolver(OverlayType.BitePoint);
        if (definition is null)
            return;

        var state = new BitePointOverlayState
        {
            DefinitionId = definition.Id,
            ClutchMode = adapter!.CurrentClutchMode ?? SimOs.Models.Enums.ClutchMode.Unknown,
            BitePoint = adapter.BitePoint ?? 50.0,
            CurrentClutchPosition = clutchPosition,
            IsAdjusting = true,
            AutoDismissMs = null,
        };
        if (_bitePointShown)
            _overlayManager.UpdateOverlay(state);
        else
            _overlayManager.ShowOverlay(state);
        _bitePointShown = true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        DetachDevice();
    }

    private void DetachDevice()
    {
        if (_adapter is not null)
        {
            _adapter.PropertyChanged -= OnDevicePropertyChanged;
            _adapter = null;
        }
        _watch?.Dispose();
        _watch = null;
    }

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(UsbDeviceAdapterBase.CurrentClutchMode)
            || sender is not UsbDeviceAdapterBase adapter
            || adapter.CurrentClutchMode is not { } mode
            || adapter.PreviousClutchMode is null
            || adapter.PreviousClutchMode == mode)
            return;

        var definition = _overlayResolver(OverlayType.ClutchMode);
        if (definition is null)
            return;
        _overlayManager.ShowOverlay(new ClutchModeOverlayState
        {
            DefinitionId = definition.Id,
            ClutchMode = mode,
        });
    }
}
