using System;

namespace SimOs.Controls.Designer.Snap
{
    /// <summary>
    /// Widens or narrows <see cref="SnapProfile"/> hit tolerances based on how the
    /// pointer is currently being driven.
    /// </summary>
    public static class SnapToleranceResolver
    {
        /// <summary>Mouse keeps the unchanged tolerance (no widening at all).</summary>
        public const double MouseToleranceFactor = 1.0;

        /// <summary>
        /// Pen keeps the unchanged tolerance — a stylus is still a precise pointer, so it
        /// gets the same treatment as the mouse.
        /// </summary>
        public const double PenToleranceFactor = 1.0;

        /// <summary>
        /// Touch is the only device that actually widens the tolerances (2.5x): a finger is both
        /// less precise than a pen/mouse and occludes the very spot it is touching.
        /// </summary>
        public const double TouchToleranceFactor = 2.5;

        /// <summary>
        /// Returns the configured tolerance multiplier for <paramref name="device"/>.
        /// </summary>
        public static double FactorFor(PointerDeviceKind device) => device switch
        {
            PointerDeviceKind.Pen => PenToleranceFactor,
            PointerDeviceKind.Touch => TouchToleranceFactor,
            _ => MouseToleranceFactor,
        };

        /// <summary>
        /// Produces the effective profile a snap should actually use for a pointer of
        /// <paramref name="device"/>, given the configured/base <paramref name="profile"/>.
        /// </summary>
        /// <remarks>
        /// The pixel distances (<see cref="SnapProfile.EnterRadiusPx"/>,
        /// <see cref="SnapProfile.ExitRadiusPx"/>, switch bias and exact-point margin)
        /// are scaled; priorities, targets, edge-snap and guide style are copied through unchanged.
        ///
        /// Returns <paramref name="profile"/> itself (same instance, no copy) when the factor is
        /// 1.0 — the common path for mouse and pen.
        /// </remarks>
        public static SnapProfile Resolve(SnapProfile profile, PointerDeviceKind device)
        {
            // A null profile throws here, before any device lookup, so callers get the error even
            // for mouse input where nothing would be scaled.
            ArgumentNullException.ThrowIfNull(profile);
            var factor = FactorFor(device);
            // Compares against the mouse factor (1.0), so pen also takes this path and receives
            // the caller's own instance; callers must not mutate the result expecting a private
            // copy.
            if (factor == MouseToleranceFactor) return profile;
            // Touch example: an enter radius of 8 px becomes 20 px, and a switch bias of 2 px
            // becomes 5 px; priorities, targets and style pass through unchanged.
            return new SnapProfile(
                profile.AllowedPriorities,
                profile.EnterRadiusPx * factor,
                profile.ExitRadiusPx * factor,
                profile.CanBeSnappedTo,
                profile.UseEdgeSnap,
                profile.GuideStyle,
                profile.SwitchBiasPx * factor,
                profile.ExactPointCompetitiveMarginPx * factor);
        }
    }
}
