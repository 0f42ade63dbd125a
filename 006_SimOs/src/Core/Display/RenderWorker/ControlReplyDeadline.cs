namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// Decides whether the current blocking control request has outlived the reply limit. The elapsed time
/// counts from the last reply when it came after the request became pending, otherwise from when the
/// request became pending.
/// </summary>
internal static class ControlReplyDeadline
{
    /// <summary>
    /// The limit restarts at each reply received after the request became pending; replies from
    /// before that are ignored.
    /// </summary>
    internal static bool IsOverdue(
        long pendingSince,
        long? lastReply,
        long now,
        TimeSpan limit,
        TimeProvider time) =>
        time.GetElapsedTime(lastReply is { } replyAt && replyAt > pendingSince ? replyAt : pendingSince, now)
        >= limit;
}
