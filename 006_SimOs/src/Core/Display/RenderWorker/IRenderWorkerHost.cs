/*
 * Declares the render worker contracts. A host has a state with a change event, opens slots of a
 * given size and pixel format, and probes files. A slot takes a layout and a frame handler,
 * publishes frame requests, and exposes liveness and frame counters. A separate renderer turns a
 * layout and telemetry into a snapshot bitmap.
 */
using System.Windows.Media.Imaging;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Models;
using SimOs.Display.Contracts;
using SimOs.Models;

namespace SimOs.Core.Display.RenderWorker;

public interface IRenderWorkerHost : IDisposable
{
    event Action<RenderWorkerState>? StateChanged;

    RenderWorkerState State { get; }

    bool EverReady { get; }

    IRenderWorkerSlot OpenSlot(int width, int height, SharedFramePixelFormat format);

    Task<ProbeResultMessage> ProbeAsync(string filePath, string devicePath, CancellationToken cancellationToken);
}

public interface IRenderWorkerSlot : IDisposable
{
    event Action<bool>? LivenessChanged;

    int Width { get; }

    int Height { get; }

    SharedFramePixelFormat PixelFormat { get; }

    bool IsLive { get; }

    bool LayoutRejected { get; }

    long LastPublishedFrame { get; }

    long LastCompletedFrame { get; }

    long LastRenderedFrame { get; }

    long LiveSinceTimestamp { get; }

    void SetFrameHandler(RenderWorkerFrameHandler handler);

    /// <summary>
    /// images defaults to null, so a layout can be set without an image source.
    /// </summary>
    void SetLayout(DashboardLayout layout, IDashboardImageSource? images = null);

    long Publish(FrameRequest request);
}

public interface IWorkerSnapshotRenderer
{
    Task<BitmapSource> RenderAsync(
        DashboardLayout layout,
        int width,
        int height,
        TelemetryData telemetry,
        IDashboardImageSource images,
        CancellationToken cancellationToken);
}

/// <summary>
/// Frames come back through this delegate, which a caller installs on a slot with SetFrameHandler.
/// </summary>
public delegate void RenderWorkerFrameHandler(RenderWorkerFrame frame);

public enum RenderRoute
{
    Warming,
    Worker,
    Fallback,
    InProcess,
}

public enum RenderWorkerState
{
    Stopped,
    Starting,
    Ready,
    Restarting,
    Unavailable,
    GaveUp,
}

/// <summary>
/// Internal, so only this assembly can use the stall verdicts.
/// </summary>
internal enum WorkerStallVerdict
{
    OnTime,
    Miss,
    Stalled,
    Recovered,
}
