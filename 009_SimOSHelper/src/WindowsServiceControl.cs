/*
 * Queries, stops and starts Windows services by name, with each call opening and disposing its own
 * ServiceController; Stop and Start then wait up to 30 seconds for the requested status.
 */
using System.ServiceProcess;
using Microsoft.Win32;

namespace SimOs.Helper;

internal sealed class WindowsServiceControl : IServiceControl
{
    private static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(30);
    public ServiceRunState GetState(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            // Pending and paused states all count as Running; only Stopped maps to Stopped.
            return service.Status == ServiceControllerStatus.Stopped ? ServiceRunState.Stopped : ServiceRunState.Running;
        }
        catch (InvalidOperationException)
        {
            // Reading Status throws this when the name matches no installed service.
            return ServiceRunState.NotInstalled;
        }
    }

    public void Stop(string serviceName)
    {
        using var service = new ServiceController(serviceName);
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, StatusWait);
    }

    public void Start(string serviceName)
    {
        using var service = new ServiceController(serviceName);
        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, StatusWait);
    }
}
