/*
 * Contract that asynchronously collects a list of device diagnostic reports and can be cancelled.
 */
namespace SimOs.Core.Diagnostics.Devices;

public interface IDeviceDiagnosticReportCollector
{
    Task<IReadOnlyList<DeviceDiagnosticReport>> CollectAsync(CancellationToken cancellationToken = default);
}
