/*
 * Declares a cancellable trigger for an automatic sync, returned as a Task.
 */
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Installer;

namespace SimOs.Core.Installer.Services;

public interface ILovelyCarDataAutoSyncTrigger
{
    Task TriggerAsync(
        CancellationToken cancellationToken = default);
}
