/*
 * Declares one installer step: its component flag, whether it needs admin rights, a settable force
 * switch, a cancellable need check, and a cancellable execute that reports progress.
 */
using System.Text.Json;
using SimOs.Models;

namespace SimOs.Core.Installer.Services;

public interface IInstallationStepService
{
    InstallerComponentFlags Flag { get; }
    bool RequiresAdmin { get; }
    bool ForceExecution { get; set; }
    Task<bool> IsNeededAsync(CancellationToken cancellationToken = default);
    Task ExecuteAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken);
}
