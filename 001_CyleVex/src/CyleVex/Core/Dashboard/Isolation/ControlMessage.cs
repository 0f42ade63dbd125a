using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Ordered control signals on a slot. Warp is not here - it rides in the
/// FrameRequest so it takes effect on the very next frame.
/// </summary>
[MessagePackObject]
public abstract record ControlMessage
{
}
