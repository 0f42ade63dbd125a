/*
 * Decides which single action a launch guard should take next, from a snapshot of device, game and
 * LED state plus whether the guard is already engaged. The class keeps no state of its own, so
 * callers must pass the engaged flag and whether a settle period has elapsed. When idle, it can
 * only engage button clutch mode, stand down or do nothing. When engaged, it can restore the
 * clutch mode, disengage silently, stand down or do nothing.
 */
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Adapters;

internal readonly record struct LaunchGuardInput(
    bool Enabled,
    bool GameRunning,
    bool DeviceConnected,
    bool EffectiveStateAvailable,
    ClutchMode? EffectiveClutchSnapshotMode,
    bool SimHubOwnsLeds,
    double SpeedKmh,
    int ThresholdKmh,
    ClutchMode? ReportedClutchMode,
    LaunchGuardForce Force = LaunchGuardForce.None);

internal static class LaunchGuardStateMachine
{
    private const int HysteresisKmh = 10;
    private const int MinimumReleaseSpeedKmh = 5;

    public static LaunchGuardAction Evaluate(
        LaunchGuardInput input,
        bool engaged,
        bool settleElapsed)
    {
        if (!engaged)
        {
            if (input.SimHubOwnsLeds)
            {
                return LaunchGuardAction.StandDown;
            }

            var forceHold = input.Force == LaunchGuardForce.Hold;
            // A forced Hold skips the enable, game and speed checks, but it still needs the device
            // connected and the effective state available.
            var holdRequested = input.DeviceConnected &&
                                input.EffectiveStateAvailable &&
                                (forceHold ||
                                 (input.Enabled &&
                                  input.GameRunning &&
                                  input.SpeedKmh >= input.ThresholdKmh));

            var hasRestoreSource =
                input.EffectiveClutchSnapshotMode is ClutchMode.Separate or ClutchMode.Combined;
            // Engaging needs a Separate or Combined snapshot to restore later, and the reported
            // mode must equal it. For example, a reported Button with a Combined snapshot gives
            // None.
            if (!holdRequested ||
                !hasRestoreSource ||
                input.ReportedClutchMode != input.EffectiveClutchSnapshotMode)
            {
                return LaunchGuardAction.None;
            }

            return LaunchGuardAction.EngageButtonMode;
        }

        if (!input.DeviceConnected)
        {
            return LaunchGuardAction.DisengageSilently;
        }

        var holdForced = input.Force == LaunchGuardForce.Hold;
        // A forced Release or SimHub owning the LEDs restores the mode even under a forced Hold.
        // Without a forced Hold, a disabled guard or a stopped game also restores.
        if (input.Force == LaunchGuardForce.Release ||
            input.SimHubOwnsLeds ||
            (!holdForced && (!input.Enabled || !input.GameRunning)))
        {
            return LaunchGuardAction.RestoreClutchMode;
        }

        if (!input.EffectiveStateAvailable)
        {
            return LaunchGuardAction.DisengageSilently;
        }

        if (input.ReportedClutchMode != ClutchMode.Button)
        {
            // A non-Button mode while engaged leads to standing down only once settleElapsed is
            // true. Until then the code waits with None.
            return settleElapsed ? LaunchGuardAction.StandDown : LaunchGuardAction.None;
        }

        if (holdForced)
        {
            return LaunchGuardAction.None;
        }

        // This is hysteresis. A threshold of 40 releases at 30 km/h or below, while a threshold of
        // 12 gives max(5, 2) = 5 km/h.
        var releaseThreshold = Math.Max(
            MinimumReleaseSpeedKmh,
            input.ThresholdKmh - HysteresisKmh);
        return input.SpeedKmh <= releaseThreshold
            ? LaunchGuardAction.RestoreClutchMode
            : LaunchGuardAction.None;
    }
}
