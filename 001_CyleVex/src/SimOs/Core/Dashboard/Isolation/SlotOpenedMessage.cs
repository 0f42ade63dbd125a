using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// A slot's answer to an open request; <see cref="Error"/> is empty when the
/// window came up.
/// </summary>
[MessagePackObject]
public sealed record SlotOpenedMessage(
    [property: Key(0)] int SlotId,
    [property: Key(1)] string Error) : ControlMessage
{
}
