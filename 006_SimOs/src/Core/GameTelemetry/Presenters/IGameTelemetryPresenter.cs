/*
 * Declares contracts for telemetry presenters that can be switched off synchronously or
 * asynchronously and switched on again, for dashboard screens that render preview frames, and a
 * three-state LED telemetry path.
 */
using SimOs.Core.Devices.Core;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Presenters;

public interface IGameTelemetryPresenter
{
    void DisablePresenter();
    Task DisablePresenterAsync();
    void EnablePresenter();
}

internal interface IDashboardScreenPreview
{
    IUsbDeviceAdapter Adapter { get; }
    bool CanShowPreview { get; }
    bool IsShowingPreview { get; }
    bool ShowPreviewFrame(string layoutKey, TelemetryData telemetry);
    void EndPreview();
}

internal enum LedTelemetryPath
{
    Idle,
    NotInCar,
    InCar
}
