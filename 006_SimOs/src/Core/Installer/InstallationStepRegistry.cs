using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Installer.Services;
using SimOs.Models;

namespace SimOs.Core.Installer;

/// <summary>
/// Holds the installer steps and resolves each step's service from DI when it is checked or run.
/// </summary>
public sealed class InstallationStepRegistry(IServiceProvider provider)
{
    private readonly List<InstallationStep> _steps = [];

    public void Register(InstallationStep step) => _steps.Add(step);

    /// <summary>
    /// Steps whose flag is in flags, in their order.
    /// </summary>
    public IReadOnlyList<InstallationStep> GetStepsForFlags(InstallerComponentFlags flags) =>
        _steps.Where(s => (flags & s.Flag) != 0).OrderBy(s => s.Order).ToList();

    public Task<bool> IsStepNeededAsync(InstallationStep step, CancellationToken cancellationToken = default) =>
        Resolve(step).IsNeededAsync(cancellationToken);

    /// <summary>
    /// Available is whether the step has work to do; a service that lists its own targets reports
    /// those, else the step stands as one target.
    /// </summary>
    public async Task<(bool Available, IReadOnlyList<UpdateTarget> Targets)> CheckStepAsync(
        InstallationStep step, CancellationToken cancellationToken = default)
    {
        IInstallationStepService service = Resolve(step);
        bool available = await service.IsNeededAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<UpdateTarget> targets = service is IUpdateTargetSource source
            ? source.CheckedTargets
            : [new UpdateTarget(step.Flag, step.Title, available ? UpdateTargetStatus.Available : UpdateTargetStatus.UpToDate)];
        return (available, targets);
    }

    /// <summary>
    /// With ignoreConfiguration the step runs even where its own check finds nothing to do.
    /// </summary>
    public Task ExecuteStepAsync(
        InstallationStep step, IProgress<ProgressReport> progress, CancellationToken cancellationToken,
        bool ignoreConfiguration = false)
    {
        IInstallationStepService service = Resolve(step);
        service.ForceExecution = ignoreConfiguration;
        return service.ExecuteAsync(progress, cancellationToken);
    }

    private IInstallationStepService Resolve(InstallationStep step) =>
        (IInstallationStepService)provider.GetRequiredService(step.ServiceType);
}
