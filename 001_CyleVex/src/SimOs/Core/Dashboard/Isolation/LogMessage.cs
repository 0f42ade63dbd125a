/*
 * A control message carrying one log line as an integer level plus text, under union tag 7.
 */
using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

[MessagePackObject]
public sealed record LogMessage(
    [property: Key(0)] int Level,
    [property: Key(1)] string Text) : ControlMessage
{
}
