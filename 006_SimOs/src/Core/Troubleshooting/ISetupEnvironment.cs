/*
 * Gives setup checks the app configuration, a per-component check returning an ok flag with
 * optional update targets, and companion presence.
 */
using SimOs.Core.Installer;
using SimOs.Models;

namespace SimOs.Core.Troubleshooting;

public interface ISetupEnvironment
{
    AppConfiguration Configuration { get; }
    Task<(bool ok, IReadOnlyList<UpdateTarget>? targets)> CheckComponentAsync(InstallerComponentFlags component, CancellationToken cancellationToken);
    Task<AtsrPluginPresence> GetCompanionPresenceAsync();
}
