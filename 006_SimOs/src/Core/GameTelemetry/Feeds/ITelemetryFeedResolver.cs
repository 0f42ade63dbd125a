using SimOs.Core.Devices.Core;

namespace SimOs.Core.GameTelemetry.Feeds;

/// <summary>
/// Resolves the shared <see cref="TelemetryDispatcher"/> owned by a given device
/// adapter. Dispatchers are per-adapter, not per-sim: two sims targeting the same
/// wheel resolve to the same instance, so consumers shared across those sims
/// see one coherent telemetry stream.
/// </summary>
public interface ITelemetryFeedResolver
{
    /// <summary>
    /// Returns the dispatcher for the given adapter.
    /// </summary>
    TelemetryDispatcher DispatcherFor(IUsbDeviceAdapter adapter);
}
