using Microsoft.Extensions.Hosting;
using SimOs.Core.Display;
using SimOs.Core.Logging;

namespace SimOs.Services;

/// <summary>
/// Hosted service that, in <see cref="IHostedService.StartAsync"/>, fires the prior-session
/// SimHub screen restoration off-thread and returns immediately, intentionally not awaited,
/// so the restoration attempt never delays SimOS's own startup. Failures are logged.
/// </summary>
public sealed class SimHubScreenRestorationHostedService : IHostedService
{
    private readonly ISimHubScreenOwnershipService _screenOwnership;
    private readonly ILoggerAdapter<SimHubScreenRestorationHostedService> _logger;

    public SimHubScreenRestorationHostedService(
        ISimHubScreenOwnershipService screenOwnership,
        ILoggerAdapter<SimHubScreenRestorationHostedService> logger)
    {
        _screenOwnership = screenOwnership;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Fire-and-forget by design: see the class summary for why this is not awaited.
        _ = Task.Run(() => RestoreAsync(cancellationToken), CancellationToken.None);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing is awaited or cancelled here, so a restoration still running at stop is left to
        // watch the start token on its own.
        return Task.CompletedTask;
    }

    private async Task RestoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _screenOwnership.RestorePriorSessionScreensAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("Could not restore SimHub screens from a prior session: {Error}", ex.Message);
        }
    }
}
