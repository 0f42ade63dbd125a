/*
 * Contract for touch input that starts with or without a device suffix, stops, counts received
 * events and raises each TouchEvent.
 */
using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

public interface ITouchInputService : IAsyncDisposable
{
    bool IsConnected { get; }

    long EventsReceived { get; }

    event Action<TouchEvent>? TouchReceived;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StartAsync(string deviceSuffix, CancellationToken cancellationToken = default);

    Task StopAsync();
}
