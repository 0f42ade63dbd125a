namespace SimOs.Shared.Devices;

/// <summary>
/// The current pad's estimated clocked power consumption together with the trust state of the
/// calibration behind it.
/// </summary>
/// <param name="Estimate">
/// The consumption estimate. <see cref="PowerEstimateReading.IsTrustworthy"/> is true only for a
/// calibrated reading produced while the pad reported no fault, which is also a precondition for
/// the <see cref="CalibrationUsable"/> indication to be set.
/// </param>
/// <param name="CalibrationUsable">
/// Whether the firmware considers the stored calibration blob fit for use on this hardware — the
/// pad is calibrated and reports no fault. This is firmware policy surfaced verbatim; the host
/// interprets it but does not alter it.
/// </param>
/// <param name="TestPatternActive">
/// Whether the calibration test pattern overrides the Switch-driven output, which changes what a
/// meaningful <see cref="PowerEstimateReading"/> describes.
/// </param>
/// <param name="RedSum">
/// The summed firmware device-id tags of lit red cells — an identifier gap or collision the pad
/// could not attribute per cell. Distinct from a red LED being lit, which is not conveyed by this
/// report.
/// </param>
/// <param name="GreenSum">The summed firmware device-id tags of lit green cells; see <see cref="RedSum"/>.</param>
/// <param name="BlueSum">The summed firmware device-id tags of lit blue cells; see <see cref="RedSum"/>.</param>
/// <param name="Brightness">The IS31FL3733 global current brightness in effect, <c>0</c>–<c>255</c>.</param>
/// <param name="Identity">
/// The physical-layout identity the pad was running when the snapshot was taken. This is a
/// physical identity, deliberately independent of whichever document mapping the host has loaded,
/// so a reader can tell whether a snapshot taken earlier was relabelled against a different
/// mapping.
/// </param>
public sealed record PowerEstimateSnapshot(
	PowerEstimateReading Estimate,
	bool CalibrationUsable,
	bool TestPatternActive,
	int RedSum,
	int GreenSum,
	int BlueSum,
	byte Brightness,
	PowerCalibrationIdentity Identity
) {
	/// <summary>
	/// Whether a snapshot answered after a test-pattern request actually describes the pattern the
	/// tester is reading, rather than the Switch-driven firmware output.
	/// </summary>
	/// <remarks>
	/// The Switch owns the LEDs continuously, so the pad must make its answer self-describing: the
	/// snapshot states whether the pattern is in effect and how bright, so the host can drop a stale
	/// pre-request snapshot (<see cref="TestPatternActive"/> false) or one for a different brightness
	/// rather than pairing either with the request. <paramref name="requestedBrightness"/> of zero
	/// marks a turn-off; pass the brightness the request asked for otherwise. Because the pad rises
	/// to the full display brightness for the pattern, <see cref="Brightness"/> is expected to match
	/// the request, so the comparison distinguishes a confirmed in-effect snapshot from one whose
	/// pattern has since changed or lapsed.
	/// </remarks>
	public bool ConfirmsTestPattern(byte requestedBrightness) =>
		requestedBrightness == 0 ? !TestPatternActive : TestPatternActive && Brightness == requestedBrightness;
}

/// <summary>
/// The persisted current-limit setting the pad last confirmed, as a protocol value rather than a
/// milliamp figure so it stays comparable even before the host has a calibration to convert with.
/// </summary>
/// <param name="CeilingHundredMilliamps">
/// The persisted ceiling, in hundredths of an ampere, or <see cref="PowerProtocol.CeilingDisabled"/>
/// when no ceiling is persisted.
/// </param>
/// <param name="DimFactorPercent">
/// The dim factor the pad applied to its own Switch-derived target for the confirming snapshot, as
/// a percentage: <see cref="PowerProtocol.UndimmedFactorPercent"/> when the pad had charge to
/// spare, lower when the firmware scaled the target down to hold its ceiling.
/// </param>
public sealed record PowerLimit(byte CeilingHundredMilliamps, byte DimFactorPercent) {
	/// <summary>Whether a persisted ceiling is in effect.</summary>
	public bool IsEnabled => CeilingHundredMilliamps != PowerProtocol.CeilingDisabled;

	/// <summary>The ceiling in whole milliamps, for comparison against a calibration's figures.</summary>
	public int CeilingMilliamps => CeilingHundredMilliamps * PowerProtocol.CeilingUnitMilliamps;

	/// <summary>
	/// Whether the pad reduced the requested brightness to hold its ceiling — the one drawing-time
	/// fact the firmware reports about the limit itself, as opposed to the unlimited estimate left
	/// beside it.
	/// </summary>
	public bool IsDimming => DimFactorPercent < PowerProtocol.UndimmedFactorPercent;
}
