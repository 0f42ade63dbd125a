using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Reports that a slot finished applying a layout, or that the apply failed.
/// A slot answers every layout message exactly once, whether or not it
/// accepted the layout, so the host can wait on the reply instead of guessing
/// about how long the slot needs.
///
/// An empty <see cref="Error"/> means the layout was applied and is now
/// current. A non-empty one names why it is not.
/// </summary>
[MessagePackObject]
public sealed record LayoutAppliedMessage(
    [property: Key(0)] int SlotId,
    [property: Key(1)] int LayoutVersion,
    [property: Key(2)] string Error) : ControlMessage
{
}
