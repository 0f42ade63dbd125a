using SimOs.Core.Devices.Persistence;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>Device's persisted display settings distilled to the pod's runtime
/// control constraints.</summary>
public readonly record struct DisplaySettingsSelection(
	byte? Brightness,
	bool? TouchEnabled,
	int? TargetFps)
{
	/// <summary>Resolves the feature-aware FPS upper bound for a display (see
	/// <see cref="VoCoreDisplayFeatures.MaxFps"/>). Without reported features the ceiling
	/// is 60 FPS only for an MPro with MJPEG and partial updates, otherwise 30.</summary>
	public static int MaxTargetFps(bool isMpro, bool mjpegEnabled, bool partialUpdatesEnabled,
		VoCoreDisplayFeatures? screenFeatures = null) =>
		screenFeatures?.MaxFps(mjpegEnabled, partialUpdatesEnabled)
			?? (isMpro && mjpegEnabled && partialUpdatesEnabled ? 60 : 30);

	/// <summary>Maps settings → selection. The ceiling is the legacy preset's.</summary>
	public static DisplaySettingsSelection FromSettings(DeviceSettings? settings)
	{
		// Null settings give all-null fields, so nothing is applied.
		if (settings == null) return default;

		// Example: desired 90 with MJPEG and partial updates on or unset gives min(90, 60) = 60;
		// with either off it gives 30. Assuming an MPro only raises the ceiling, never the
		// requested value. No stored target leaves TargetFps null.
		var maxFpsLegacy = settings.DisplayTargetFps is { } desired
			? Math.Min(desired, MaxTargetFps(
				isMpro: true, // unknowable at header time; ceiling only ever clamps
				mjpegEnabled: settings.DisplayMjpegEnabled ?? true,
				partialUpdatesEnabled: settings.DisplayPartialUpdatesEnabled ?? true))
			: (int?)null;

		return new DisplaySettingsSelection(
			Brightness: settings.DisplayBrightness,
			TouchEnabled: settings.TouchEnabled,
			TargetFps: maxFpsLegacy);
	}
}
