using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Display.IdleScreens;

namespace SimOs.Core.Display;

/// <summary>
/// The per-device display pipeline made by <see cref="DisplayServiceFactory.CreateForDevice"/>;
/// disposing it releases every service it holds.
/// </summary>
public sealed class DisplayServiceBundle : IAsyncDisposable
{
    public required ISharedFrameProducer FrameProducer { get; init; }
    public required IDisplayHandlerProcess DisplayProcess { get; init; }
    public required IDashboardRenderService RenderService { get; init; }
    public required ITouchInputService TouchInputService { get; init; }
    public required FlagIndicatorManager FlagManager { get; init; }
    public required PopupManager PopupManager { get; init; }
    public required string SharedMemoryName { get; init; }
    public required string DeviceSuffix { get; init; }
    public Func<Task<string?>>? DeviceLayoutSource { get; init; }
    public Func<Task<IdleScreenSelection>>? DeviceIdleScreenSource { get; init; }
    public IdleScreenLibrary? IdleScreenLibrary { get; init; }
    public Func<Task<DisplaySettingsSelection>>? DeviceDisplaySettingsSource { get; init; }
    public DashboardInputRouter? InputRouter { get; init; }
    public DeviceDashboardPropertyFeed? PropertyFeed { get; init; }

    private int _disposed;

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Input first, then the display app, then the renderer and the frame channel it writes to.
        InputRouter?.Dispose();
        await TouchInputService.DisposeAsync().ConfigureAwait(false);
        await DisplayProcess.DisposeAsync().ConfigureAwait(false);
        RenderService.Dispose();
        await FrameProducer.DisposeAsync().ConfigureAwait(false);
    }
}
