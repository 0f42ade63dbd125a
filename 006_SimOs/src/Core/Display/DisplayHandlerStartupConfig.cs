namespace SimOs.Core.Display;

/// <summary>
/// Configuration passed to the worker process on startup.
/// </summary>
public sealed record DisplayHandlerStartupConfig
{
    /// <summary>USB device path for the display device.</summary>
    public required string DisplayPath { get; init; }

    /// <summary>Display type (pokegb, vocore, vocore2usb).</summary>
    public required UsbTreeWalker.DisplayType DisplayType { get; init; }

    /// <summary>Target frame width in pixels.</summary>
    public required int Width { get; init; }

    /// <summary>Target frame height in pixels.</summary>
    public required int Height { get; init; }

    /// <summary>Pixel format for the frame buffer.</summary>
    public SimOs.Display.Contracts.SharedFramePixelFormat PixelFormat { get; init; }

    /// <summary>Target frames per second.</summary>
    public int TargetFps { get; init; } = 60;

    /// <summary>Name of the shared memory region for frame data.</summary>
    public string SharedMemoryName { get; init; } = "LandeTor_DisplayFrame";

    /// <summary>Whether MJPEG pass-through is enabled.</summary>
    public bool MjpegEnabled { get; init; } = true;

    /// <summary>Whether partial/dirty-region updates are enabled.</summary>
    public bool PartialUpdatesEnabled { get; init; } = true;

    /// <summary>Timeout in milliseconds for IPC operations.</summary>
    public int IpcTimeoutMs { get; init; } = 15000;
}
