using System;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.BrabeTec;

/// <summary>
/// Runs LED work under the LED service's coordination.
/// </summary>
public interface IBrabeTecWorkRunner
{
    /// <summary>
    /// Returns whatever the work returns once the LED service has run it.
    /// </summary>
    Task<T> RunAsync<T>(Func<Task<T>> work);
}
