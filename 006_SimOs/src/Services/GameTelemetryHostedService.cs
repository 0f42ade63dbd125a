using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Hosting;
using SimOs.Core.GameTelemetry;

namespace SimOs.Services;

/// <summary>
/// Hosted service tied to the <see cref="TelemetryDispatcher"/>: starting the host does
/// nothing, and stopping the host stops and disposes the dispatcher.
/// </summary>
internal class GameTelemetryHostedService :
    ObservableRecipient, IHostedService, IGameTelemetryHostedService
{
    private readonly TelemetryDispatcher _dispatcher;

    public GameTelemetryHostedService(TelemetryDispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>
    /// Starting is a no-op; this service only handles teardown of an externally created dispatcher.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stop runs before DisposeAsync so dispatch halts first; the cancellation token is
        // ignored, so shutdown waits for disposal to finish.
        _dispatcher.Stop();
        await _dispatcher.DisposeAsync();
    }
}
