using System;

namespace SimOs.Display.Contracts;

public static class SharedFramePixelFormatHelpers
{
    public static int GetBytesPerPixel(this SharedFramePixelFormat format) => format switch
    {
        SharedFramePixelFormat.Bgra32 => 4,
        SharedFramePixelFormat.Rgb565 => 2,
        SharedFramePixelFormat.Bgr24 => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
    };

    /// <summary>
    /// Rows are padded to a multiple of 4 bytes, so the size is that stride times the height.
    /// </summary>
    public static int CalculateBufferSize(int width, int height, SharedFramePixelFormat format) =>
        ((width * format.GetBytesPerPixel() + 3) & ~3) * height;
}
