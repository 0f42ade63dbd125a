using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Desktop;

/// <summary>
/// Lens 3's badge verdict for one source. Mode matters most: a click that cannot reach the app produces no
/// control event at all, so a configured action on a mode-switching wheel needs the badge to say when its
/// bindings identity cannot fire.
/// </summary>
public static class DesktopBindingReachability {
	/// <summary>
	/// Only UltraLink sources can be blocked. A missing config or status gives Unknown rather than
	/// a verdict.
	/// </summary>
	public static DesktopBindingReach Of( DesktopSource source, UltralinkConfig? config, UltralinkStatus? status ) {
		if( source.Kind != DesktopSourceKind.UltraLink ) {
			return DesktopBindingReach.Reachable;
		}
		if( config is null || status is null ) {
			return DesktopBindingReach.Unknown;
		}
		if( !config.MasterEnabled ) {
			return DesktopBindingReach.UltraLinkOff;
		}
		int slot = source.UltraLinkSlot;
		// A slot past the reported encoders counts as off: with 4 encoders, slot 4 is EncoderOff.
		if( slot >= status.Encoders.Count || !status.Encoders[slot].IsEnabled ) {
			return DesktopBindingReach.EncoderOff;
		}
		// Modes are zero-based: with ModeCount 3, mode 3 is ModeOff.
		return source.UltraLinkMode >= status.Encoders[slot].ModeCount
			? DesktopBindingReach.ModeOff
			: DesktopBindingReach.Reachable;
	}
}
