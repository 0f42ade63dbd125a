/*
 * Drops force-feedback frames while driving is paused and enqueues every other frame unchanged.
 */
using SimOs.Core;
using SimOs.Models;
using SimOs.Models.Ffb;

namespace SimOs.Core.GameTelemetry;

internal static class FfbFrameQueueExtensions
{
    public static void EnqueueForDrivingState(this IFfbFrameQueue queue, FfbFrame frame, TelemetryDrivingState drivingState)
    {
        if (drivingState == TelemetryDrivingState.Paused)
        {
            return;
        }

        queue.Enqueue(frame);
    }
}
