namespace SimOs.Display.Contracts;

/// <summary>
/// The display firmware's feature verdicts as the display handler publishes them in the shared
/// frame header (SharedFrameLayout.FirmwareVersion*/…StatusOffset).
/// </summary>
public readonly record struct VoCoreDisplayFeatures(
    Version? Firmware,
    VoCoreFeatureStatus PartialUpdates,
    VoCoreFeatureStatus Mjpeg,
    VoCoreFeatureStatus Lz4,
    bool IsTenInchPanel)
{
    public bool IsPartialUpdatesAvailable => PartialUpdates == VoCoreFeatureStatus.Available;

    public bool IsMjpegAvailable => Mjpeg == VoCoreFeatureStatus.Available;

    public bool IsLz4Available => Lz4 == VoCoreFeatureStatus.Available;

    /// <summary>The firmware floor LZ4 needs on this panel.</summary>
    public Version Lz4Floor => VoCoreFeatureGate.Floor(IsTenInchPanel ? VoCoreFeature.Lz4OnTenInchPanel : VoCoreFeature.Lz4);

    /// <summary>60 FPS only when MJPEG and partial updates are both enabled and available, else 30.</summary>
    public int MaxFps(bool mjpegEnabled, bool partialUpdatesEnabled) =>
        mjpegEnabled && IsMjpegAvailable && partialUpdatesEnabled && IsPartialUpdatesAvailable ? 60 : 30;
}
