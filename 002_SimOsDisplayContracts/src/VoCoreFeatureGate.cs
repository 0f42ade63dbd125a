using System;
using System.Collections.Generic;

namespace SimOs.Display.Contracts;

/// <summary>
/// Decides, from the display's known firmware version and screen support,
/// which features are safe to attempt before they are exercised. The verdict
/// is what SimOS projects into the
/// <see cref="SharedFrameLayout.PartialUpdatesStatusOffset"/>-family header bytes.
/// </summary>
public static class VoCoreFeatureGate
{
    /// <summary>
    /// Minimum firmware version per feature.
    /// </summary>
    static readonly Dictionary<VoCoreFeature, Version> Floors = new()
    {
        [VoCoreFeature.PartialUpdates] = new Version(0, 23),
        [VoCoreFeature.Mjpeg] = new Version(0, 23),
        [VoCoreFeature.Lz4] = new Version(0, 23),
        [VoCoreFeature.Lz4OnTenInchPanel] = new Version(0, 24),
    };

    /// <summary>
    /// The declared per-feature firmware floor.
    /// </summary>
    public static Version Floor(VoCoreFeature feature) => Floors[feature];

    /// <summary>
    /// The per-feature verdict. <paramref name="firmware"/> is null when the
    /// firmware version is unknown. <paramref name="screenSupportsFeature"/>
    /// is the screen gate; when it is false the screen is reported as
    /// unsupported regardless of firmware.
    /// </summary>
    public static VoCoreFeatureStatus Evaluate(
        VoCoreFeature feature, Version? firmware, bool screenSupportsFeature)
    {
        // The screen check runs first, so an unsupported screen reports ScreenUnsupported even
        // when the firmware is unknown or too old.
        if (!screenSupportsFeature)
        {
            return VoCoreFeatureStatus.ScreenUnsupported;
        }

        // Unknown firmware is never treated as too old; it gets its own verdict so the host can
        // tell "not yet known" from "known bad".
        if (firmware is null)
        {
            return VoCoreFeatureStatus.FirmwareUnknown;
        }

        // System.Version compares unset parts as lower, so 0.23 meets the 0.23 floor, 0.22.9 does
        // not, and 0.24 clears every floor.
        return firmware < Floor(feature)
            ? VoCoreFeatureStatus.FirmwareTooOld
            : VoCoreFeatureStatus.Available;
    }
}
