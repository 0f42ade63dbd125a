/*
 * Serves device diagnostics per USB adapter by keeping one DeviceDiagnosticsSession per adapter
 * instance and forwarding model reads, view opening and the button-pin self-test to it. Sessions
 * are created lazily on first use and held in a ConditionalWeakTable, so a session's lifetime is
 * tied to its adapter object and nothing removes entries explicitly. The public constructor
 * supplies the system clock and a lookup for the display's unavailable reason. The internal
 * constructor accepts both directly.
 */
using System.Runtime.CompilerServices;

using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Display;
using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Core.Logging;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// Aggregates read-only device, peripheral, clutch and display observations on demand. An unavailable source is
/// reported as unavailable; it is not converted into a healthy value.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, false, null, null, ServiceType = typeof(IDeviceDiagnosticsService))]
public sealed class DeviceDiagnosticsService : IDeviceDiagnosticsService
{
    private readonly ConditionalWeakTable<SimOsUsbDeviceAdapter, DeviceDiagnosticsSession> _sessions = new();
    private readonly ISharedIoHealthPollers _ioHealthPollers;
    private readonly ILoggerAdapter<DeviceDiagnosticsService> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly Func<SimOsUsbDeviceAdapter, DisplayUnavailableReason> _displayUnavailableReason;

    public DeviceDiagnosticsService(
        ISharedIoHealthPollers ioHealthPollers,
        TelemetryDispatcher telemetryDispatcher,
        ILoggerAdapter<DeviceDiagnosticsService> logger)
        : this(ioHealthPollers, logger, TimeProvider.System, adapter =>
            telemetryDispatcher.GetPresenters()
                .OfType<DashboardGameTelemetryPresenter>()
                .FirstOrDefault(presenter => ReferenceEquals(presenter.Adapter, adapter))
                ?.UnavailableReason ?? DisplayUnavailableReason.None)
    {
    }

    internal DeviceDiagnosticsService(
        ISharedIoHealthPollers ioHealthPollers,
        ILoggerAdapter<DeviceDiagnosticsService> logger,
        TimeProvider timeProvider,
        Func<SimOsUsbDeviceAdapter, DisplayUnavailableReason> displayUnavailableReason)
    {
        ArgumentNullException.ThrowIfNull(ioHealthPollers);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(displayUnavailableReason);

        _ioHealthPollers = ioHealthPollers;
        _logger = logger;
        _timeProvider = timeProvider;
        _displayUnavailableReason = displayUnavailableReason;
    }

    public DeviceDiagnosticsModel GetModel(SimOsUsbDeviceAdapter adapter) => GetSession(adapter).Model;

    /// <summary>
    /// The returned disposable comes from the session, and the caller decides when the view ends by
    /// disposing it.
    /// </summary>
    public IDisposable OpenView(SimOsUsbDeviceAdapter adapter) => GetSession(adapter).Open();

    public Task RunButtonPinsSelfTestAsync(SimOsUsbDeviceAdapter adapter, CancellationToken cancellationToken = default)
        => GetSession(adapter).RunButtonPinsSelfTestAsync(cancellationToken);

    private DeviceDiagnosticsSession GetSession(SimOsUsbDeviceAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        // Calls for the same adapter instance share the session stored by GetValue, keyed by
        // object identity. All sessions receive the same pollers, logger, clock and lookup.
        return _sessions.GetValue(adapter, key => new DeviceDiagnosticsSession(
            key,
            _ioHealthPollers,
            _logger,
            _timeProvider,
            _displayUnavailableReason));
    }
}
