using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// The app's own update as an installer step: needed when the update feed offers a newer build,
/// run by downloading and launching its installer through <see cref="AppUpdateManager"/>.
/// </summary>
public sealed class AppUpdateInstallationStepService(
    ApplicationCore applicationCore,
    ILoggerAdapter<AppUpdateInstallationStepService> logger) : InstallationStepServiceBase(logger)
{
    public override InstallerComponentFlags Flag => InstallerComponentFlags.AppUpdate;

    public override Task<bool> IsNeededAsync(CancellationToken cancellationToken = default) =>
        applicationCore.GetIsUpdateAvailableAsync(cancellationToken);

    public override async Task ExecuteAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken)
    {
        var manager = applicationCore.AppUpdateManager;
        // A step chosen without a fresh check (forced, or picked in the selection) checks first.
        if (!manager.IsUpdateAvailable && !await applicationCore.GetIsUpdateAvailableAsync(cancellationToken).ConfigureAwait(false))
        {
            Logger.LogInformation("No app update is available");
            return;
        }

        manager.SetProgress(progress);
        await using var abort = cancellationToken.Register(() =>
        {
            if (manager.IsUpdating && manager.CanAbort) manager.AbortUpdate();
        });
        await manager.StartUpdateAsync().ConfigureAwait(false);
    }
}
