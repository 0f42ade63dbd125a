namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// What the render slot reports back for one rendered frame.
/// </summary>
public readonly record struct RenderSlotResultHeader(
    long FrameNumber,
    bool FullFrame,
    bool HasActiveAnimations,
    bool RenderFailed,
    bool LayoutPending,
    int DirtyCount,
    int HitBytes,
    long RenderTicks);
