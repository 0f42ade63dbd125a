/*
 * A control message with no fields under union tag 10, so its type is all it carries.
 */
using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

[MessagePackObject]
public sealed record ShutdownMessage : ControlMessage
{
}
