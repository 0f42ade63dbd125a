namespace SimOs.Display.Contracts;

/// <summary>
/// Pixel format of the frames in shared memory.
/// </summary>
public enum SharedFramePixelFormat
{
    /// <summary>
    /// The numeric value is stored in the header, so values must stay fixed.
    /// </summary>
    Bgra32 = 0,
    Rgb565 = 1,
    Bgr24 = 2,
}
