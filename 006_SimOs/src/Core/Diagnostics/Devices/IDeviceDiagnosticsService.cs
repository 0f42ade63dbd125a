/*
 * Contract that gives a diagnostics model per USB adapter, a disposable handle for an open view,
 * and an asynchronous button pin self-test.
 */
using SimOs.Core.Devices.Adapters;

namespace SimOs.Core.Diagnostics.Devices;

public interface IDeviceDiagnosticsService
{
    DeviceDiagnosticsModel GetModel(SimOsUsbDeviceAdapter adapter);

    IDisposable OpenView(SimOsUsbDeviceAdapter adapter);

    Task RunButtonPinsSelfTestAsync(
        SimOsUsbDeviceAdapter adapter,
        CancellationToken cancellationToken = default);
}
