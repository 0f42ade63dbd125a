namespace SimOs.Display.Contracts;

/// <summary>
/// Features whose availability depends on firmware and screen.
/// </summary>
public enum VoCoreFeature
{
    /// <summary>
    /// Each feature needs an entry in Floors, or Floor throws for it.
    /// </summary>
    PartialUpdates = 0,
    Mjpeg = 1,
    Lz4 = 2,
    Lz4OnTenInchPanel = 3,
}
