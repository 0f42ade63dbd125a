using Microsoft.Extensions.Hosting;
using SimOs.Core;
using SimOs.Core.Installer;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;

namespace SimOs.Services;

/// <summary>
/// At start, when the settings allow the rFactor 2 plugin prompt and rFactor 2 is installed
/// without the shared-memory plugin, offers to install the plugin. Start does not wait for it.
/// </summary>
public sealed class RFactor2PluginPrompt : IHostedService
{
    private readonly ApplicationCore _applicationCore;
    private readonly RFactor2PluginInstallationService _installation;
    private readonly TaskDialogService _taskDialog;
    private readonly ILoggerAdapter<RFactor2PluginPrompt> _logger;

    public RFactor2PluginPrompt(
        ApplicationCore applicationCore,
        RFactor2PluginInstallationService installation,
        TaskDialogService taskDialog,
        ILoggerAdapter<RFactor2PluginPrompt> logger)
    {
        _applicationCore = applicationCore;
        _installation = installation;
        _taskDialog = taskDialog;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ = PromptAsync(cancellationToken);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task PromptAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!_applicationCore.AppConfiguration.RFactor2PluginPromptEnabled
                || !await _installation.IsNeededAsync(cancellationToken))
            {
                return;
            }

            await _taskDialog.RunWithSelectionAsync(InstallerComponentFlags.RFactor2Plugin, InstallerComponentFlags.RFactor2Plugin);
        }
        catch (Exception ex)
        {
            _logger.LogError("The rFactor 2 plugin prompt failed: {Error}", ex.Message);
        }
    }
}
