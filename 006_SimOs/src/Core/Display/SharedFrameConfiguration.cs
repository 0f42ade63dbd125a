using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>
/// Defines the shared memory frame format and characteristics.
/// This configuration is determined at RENDER time based on transport capabilities.
/// </summary>
public sealed record SharedFrameConfiguration
{
    /// <summary>
    /// Frame width in pixels.
    /// </summary>
    public required int Width { get; init; }

    /// <summary>
    /// Frame height in pixels.
    /// </summary>
    public required int Height { get; init; }

    /// <summary>
    /// Pixel format of the shared frame.
    /// </summary>
    public SharedFramePixelFormat PixelFormat { get; init; }

    /// <summary>
    /// Target frame rate for producers and pacing logic.
    /// This can differ from the display refresh rate when a downstream device has its own clock.
    /// </summary>
    public int TargetFps { get; init; } = 60;

    /// <summary>
    /// Name of the shared memory region.
    /// Convention: "LandeTor_DisplayFrame"
    /// </summary>
    public string SharedMemoryName { get; init; } = "LandeTor_DisplayFrame";

    /// <summary>
    /// Stride in bytes (width * bytes-per-pixel, aligned to 4-byte boundary).
    /// </summary>
    public int Stride => CalculateStride(Width, PixelFormat);

    /// <summary>
    /// Total buffer size in bytes (stride * height).
    /// </summary>
    public int BufferSize => SharedFramePixelFormatHelpers.CalculateBufferSize(Width, Height, PixelFormat);

    /// <summary>
    /// Total shared memory size including header and all buffers.
    /// </summary>
    public long TotalSharedMemorySize => 256L + BufferSize * 3L;

    /// <summary>
    /// The result is a multiple of 4 bytes; for example width 801 in a 2-byte format gives 1602 raw
    /// bytes, rounded up to 1604. Bgra32 rows are already aligned, so 800 pixels stay at 3200.
    /// </summary>
    private static int CalculateStride(int width, SharedFramePixelFormat format)
    {
        // The stride computed here is not passed to the buffer size calculation, which computes
        // its own size from width, height and format.
        var bytesPerPixel = SharedFramePixelFormatHelpers.GetBytesPerPixel(format);
        // Align to 4-byte boundary for optimal memory access
        var rawStride = width * bytesPerPixel;
        // Adding 3 and clearing the low two bits rounds up to the next multiple of 4 without a
        // branch.
        return (rawStride + 3) & ~3;
    }

    /// <summary>
    /// Creates a configuration from a ScreenConfiguration.
    /// </summary>
    public static SharedFrameConfiguration FromScreen(ScreenConfiguration screen, string? sharedMemoryName = null)
    {
        // Width and height come from the render size, which swaps sides when the native height
        // exceeds the width, so the frame is always at least as wide as it is tall.
        return new SharedFrameConfiguration
        {
            Width = screen.RenderWidth,
            Height = screen.RenderHeight,
            PixelFormat = screen.PreferredFormat,
            TargetFps = screen.TargetFps,
            SharedMemoryName = sharedMemoryName ?? "LandeTor_DisplayFrame"
        };
    }

    /// <summary>
    /// Well-known presets for common USBD480-class frame configurations.
    /// </summary>
    public static class Presets
    {
        /// <summary>
        /// USBD480/USBD480-NX: 800x480, 32-bit BGRA (recommended).
        /// </summary>
        public static SharedFrameConfiguration Usbd480Bgra32 => new()
        {
            Width = 800,
            Height = 480,
            PixelFormat = SharedFramePixelFormat.Bgra32,
            TargetFps = 60
        };

        /// <summary>
        /// USBD480/USBD480-NX: 800x480, 16-bit RGB565 (lower memory).
        /// </summary>
        public static SharedFrameConfiguration Usbd480Rgb565 => new()
        {
            Width = 800,
            Height = 480,
            PixelFormat = SharedFramePixelFormat.Rgb565,
            TargetFps = 60
        };

        /// <summary>
        /// The VoCore presets return the USBD480 800x480 layout, which equals the render size of
        /// VoCore43; each access builds a new record.
        /// </summary>
        public static SharedFrameConfiguration VoCoreBgra32 => Usbd480Bgra32;
        public static SharedFrameConfiguration VoCoreRgb565 => Usbd480Rgb565;
    }
}
