/*
 * Gives troubleshooting code the app configuration plus installer checks. Installer services are
 * resolved from the service provider on each call rather than held as fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Installer;
using SimOs.Core.Installer.Services;
using SimOs.Models;

namespace SimOs.Core.Troubleshooting;

[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(ISetupEnvironment))]
public sealed class SetupEnvironment : ISetupEnvironment
{
    private readonly ApplicationCore _applicationCore;
    private readonly IServiceProvider _serviceProvider;

    public SetupEnvironment(ApplicationCore applicationCore, IServiceProvider serviceProvider)
    {
        _applicationCore = applicationCore;
        _serviceProvider = serviceProvider;
    }

    public AppConfiguration Configuration => _applicationCore.AppConfiguration;

    /// <summary>
    /// Keeps only a step whose Flag equals component exactly. With no such step it reports false
    /// and an empty target list, and no check runs.
    /// </summary>
    public async Task<(bool, IReadOnlyList<UpdateTarget>)> CheckComponentAsync(
        InstallerComponentFlags component,
        CancellationToken cancellationToken)
    {
        var registry = _serviceProvider.GetRequiredService<InstallationStepRegistry>();
        var step = registry.GetStepsForFlags(component).FirstOrDefault(s => s.Flag == component);
        if (step == null)
        {
            return (false, Array.Empty<UpdateTarget>());
        }

        return await registry.CheckStepAsync(step, cancellationToken);
    }

    public async Task<AtsrPluginPresence> GetCompanionPresenceAsync()
    {
        // The installation service is resolved inside its own scope, so scoped dependencies are
        // disposed once the presence check returns.
        using var scope = _serviceProvider.CreateScope();
        return await scope.ServiceProvider
            .GetRequiredService<AtsrPluginInstallationService>()
            .GetPresenceAsync();
    }
}
