using SimOs.Core.Devices.Adapters;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// The diagnostics text collected for one connected wheel.
/// </summary>
public sealed record DeviceDiagnosticReport(string DeviceName, string Text);

/// <summary>
/// Opens a short-lived diagnostics read for every connected wheel so users can
/// report an issue without having to discover and visit Settings first.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDeviceDiagnosticReportCollector))]
public sealed class DeviceDiagnosticReportCollector : IDeviceDiagnosticReportCollector
{
    /// <summary>
    /// Gives request/response HID reads a concurrent first sample and bounds
    /// how long a collection takes.
    /// </summary>
    internal static readonly TimeSpan CollectionWindow = TimeSpan.FromSeconds(3);

    private readonly IDeviceManagerService _deviceManager;
    private readonly IDeviceDiagnosticsService _diagnostics;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _collectionWindow;

    public DeviceDiagnosticReportCollector(
        IDeviceManagerService deviceManager,
        IDeviceDiagnosticsService diagnostics)
        : this(deviceManager, diagnostics, TimeProvider.System, CollectionWindow)
    {
    }

    internal DeviceDiagnosticReportCollector(
        IDeviceManagerService deviceManager,
        IDeviceDiagnosticsService diagnostics,
        TimeProvider timeProvider,
        TimeSpan collectionWindow)
    {
        ArgumentNullException.ThrowIfNull(deviceManager);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _deviceManager = deviceManager;
        _diagnostics = diagnostics;
        _timeProvider = timeProvider;
        // A zero or negative window skips the wait entirely, so reports are built from whatever
        // the views already hold.
        _collectionWindow = collectionWindow;
    }

    public async Task<IReadOnlyList<DeviceDiagnosticReport>> CollectAsync(
        CancellationToken cancellationToken = default)
    {
        var wheels = ConnectedWheels();
        // With no wheels, return at once so the user is not kept waiting for the capture window.
        if (wheels.Count == 0)
        {
            return [];
        }

        var leases = new List<IDisposable>(wheels.Count);
        try
        {
            foreach (var (_, adapter) in wheels)
            {
                // Every view is opened before the single delay, so all wheels sample at the same
                // time and the total wait is one window rather than one per wheel.
                leases.Add(_diagnostics.OpenView(adapter));
            }

            // Never delay just to collect an empty set; with at least one wheel
            // this forms one shared capture window for every open view.
            if (_collectionWindow > TimeSpan.Zero)
            {
                await Task.Delay(_collectionWindow, _timeProvider, cancellationToken);
            }

            // ToList forces the reports to be built here, while the leases are still open; a
            // deferred query would read the models after they were disposed.
            return wheels
                .Select(wheel => new DeviceDiagnosticReport(
                    wheel.Device.DisplayName,
                    DeviceDiagnosticsReport.Build(
                        wheel.Device.DisplayName,
                        _diagnostics.GetModel(wheel.Adapter))))
                .ToList();
        }
        finally
        {
            // Leases are released even when the delay is cancelled or a later OpenView throws;
            // only views that actually opened are in the list.
            foreach (var lease in leases)
            {
                lease.Dispose();
            }
        }
    }

    private List<(DeviceViewModel Device, SimOsUsbDeviceAdapter Adapter)> ConnectedWheels()
    {
        IReadOnlyList<DeviceViewModel> devices;
        try
        {
            // Copying to a list takes a snapshot, so the loop below is not affected by later
            // discovery changes.
            devices = _deviceManager.Devices.ToList();
        }
        catch (InvalidOperationException)
        {
            // A background discovery can invalidate the live wrapper during
            // enumeration. Treat that as no snapshot rather than aborting the
            // user's support-report action with an exception.
            devices = [];
        }

        var wheels = new List<(DeviceViewModel, SimOsUsbDeviceAdapter)>();
        foreach (var device in devices)
        {
            // Only wheels in app mode are sampled; other connection states are skipped.
            if (device.ConnectionState != Core.Devices.State.DeviceConnectionState.ConnectedAppMode)
            {
                continue;
            }

            // Devices whose adapter is missing or of another type are left out of the report
            // instead of failing it.
            if (_deviceManager.GetUsbDeviceAdapterById(device.AdapterId) is SimOsUsbDeviceAdapter adapter)
            {
                wheels.Add((device, adapter));
            }
        }
        return wheels;
    }
}
