using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Ordered control signals on a slot. Warp is not here - it rides in the
/// FrameRequest so it takes effect on the very next frame.
/// </summary>
[MessagePackObject]
[Union(0, typeof(HelloMessage))]
[Union(1, typeof(ReadyMessage))]
[Union(2, typeof(OpenSlotMessage))]
[Union(3, typeof(SlotOpenedMessage))]
[Union(4, typeof(CloseSlotMessage))]
[Union(5, typeof(SetLayoutMessage))]
[Union(6, typeof(LayoutAppliedMessage))]
[Union(7, typeof(LogMessage))]
[Union(8, typeof(ProbeMessage))]
[Union(9, typeof(ProbeResultMessage))]
[Union(10, typeof(ShutdownMessage))]
public abstract record ControlMessage
{
}
