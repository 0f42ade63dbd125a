/*
 * Installs the shared memory plugin for the game as an installer step, using the game detection
 * service both to decide whether the step is needed and to supply the target. IsNeededAsync
 * reports true only when the game is found and its plugin status is NotInstalled. ExecuteAsync
 * detects again and skips when the game is missing, or when the plugin is already Ours unless
 * ForceExecution is set. Otherwise it hands the detection result to PluginInstallService. Progress
 * goes out as indeterminate 0/0 reports while work is under way, then as a final 1/1 report
 * carrying the outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.GameTelemetry.Detection;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// Installation step service that installs the rF2 shared memory plugin.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public class RFactor2PluginInstallationService : InstallationStepServiceBase
{
    private readonly IGameDetectionService _gameDetectionService;
    private readonly PluginInstallService _pluginInstallService;

    public RFactor2PluginInstallationService(
        ILoggerAdapter<RFactor2PluginInstallationService> logger,
        IGameDetectionService gameDetectionService,
        PluginInstallService pluginInstallService)
        : base(logger)
    {
        _gameDetectionService = gameDetectionService;
        _pluginInstallService = pluginInstallService;
    }

    public override InstallerComponentFlags Flag => InstallerComponentFlags.RFactor2Plugin;

    public override bool RequiresAdmin => false;

    public override async Task<bool> IsNeededAsync(CancellationToken cancellationToken = default)
    {
        // Detect if rF2 is installed
        var detectionResult = await _gameDetectionService.DetectAsync("rFactor2");
        // A null result is handled like an uninstalled game, and afterwards only NotInstalled
        // triggers the step; every other PluginStatus value reports false here, although
        // ExecuteAsync would install over any status except Ours.
        if (detectionResult == null || !detectionResult.IsInstalled)
        {
            return false; // rF2 not installed, no need to install plugin
        }

        // Check if plugin is not installed by us
        return detectionResult.PluginStatus == PluginStatus.NotInstalled;
    }

    public override async Task ExecuteAsync(
        IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        Logger.LogInformation("Starting rFactor 2 shared memory plugin installation");
        
        progress.Report(new ProgressReport(0, 0, "rFactor 2 Plugin", "Detecting installation...", isIndeterminate: true, showAsHighlighted: true));
        
        // Detect installation
        var detectionResult = await _gameDetectionService.DetectAsync("rFactor2");
        // Detection is repeated rather than taken from IsNeededAsync, so this method also works
        // when called without a prior check.
        if (detectionResult == null || !detectionResult.IsInstalled)
        {
            Logger.LogWarning("rFactor 2 is not installed. Skipping plugin installation.");
            progress.Report(new ProgressReport(1, 1, "rFactor 2 Plugin", "Game not found", isIndeterminate: false, showAsHighlighted: true));
            return;
        }

        // ForceExecution reinstalls over a plugin already marked Ours; without it only that status
        // is skipped.
        if (!ForceExecution && detectionResult.PluginStatus == PluginStatus.Ours)
        {
            Logger.LogInformation("rFactor 2 plugin is already installed. Skipping.");
            progress.Report(new ProgressReport(1, 1, "rFactor 2 Plugin", "Already installed", isIndeterminate: false, showAsHighlighted: true));
            return;
        }

        // Install plugin
        progress.Report(new ProgressReport(0, 0, "rFactor 2 Plugin", "Installing...", isIndeterminate: true, showAsHighlighted: true));

        // Relays each plugin message as an indeterminate report; Progress<T> posts to the
        // synchronization context captured here, so messages can arrive after the install call
        // returns.
        var pluginProgress = new Progress<string>(msg =>
            progress.Report(new ProgressReport(0, 0, "rFactor 2 Plugin", msg, isIndeterminate: true, showAsHighlighted: true)));

        var result = await _pluginInstallService.InstallPluginAsync(
            detectionResult,
            pluginProgress,
            cancellationToken);

        // Failure is logged and reported but not thrown, so this method completes normally in both
        // cases.
        if (result.Success)
        {
            Logger.LogInformation("rFactor 2 plugin installed successfully");
            progress.Report(new ProgressReport(1, 1, "rFactor 2 Plugin", "Installed successfully", isIndeterminate: false, showAsHighlighted: true));
        }
        else
        {
            Logger.LogWarning("rFactor 2 plugin installation failed: {Message}", result.Message);
            progress.Report(new ProgressReport(1, 1, "rFactor 2 Plugin", $"Failed: {result.Message}", isIndeterminate: false, showAsHighlighted: true));
        }
    }
}
