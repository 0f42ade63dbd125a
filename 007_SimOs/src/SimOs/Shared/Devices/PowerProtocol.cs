using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Shared.Devices;

/// <summary>
/// Parsers and builders for the current-estimation and power-safety HID output reports. Each
/// request command returns a polled input report; the limit and test-pattern commands also act on
/// the pad.
/// </summary>
/// <remarks>
/// The wire format is owned by the firmware. It is a fixed-width version byte followed by
/// little-endian 16-bit fields, and no enum crosses the boundary as a serialised value.
/// </remarks>
public static class PowerProtocol {
	/// <summary>HID output report that requests the current-estimation snapshot; the response is a polled input report.</summary>
	public const byte GetEstimateCommand = 0xA7;

	/// <summary>
	/// HID output report that requests the stored calibration blob; the pad answers with its own
	/// polled input report so the block travels intact instead of through bounded event records.
	/// </summary>
	public const byte GetCalibrationCommand = 0xA8;

	/// <summary>
	/// HID output report that stores an asset-tagged calibration blob. The pad restores the
	/// previously stored blob bit-for-bit if the candidate is malformed, so a bad write cannot leave
	/// a worse calibration than the one it replaced.
	/// </summary>
	public const byte SetCalibrationCommand = 0xA9;

	/// <summary>HID output report that drives the calibration test pattern; the response is a polled input report.</summary>
	public const byte SetTestPatternCommand = 0xAA;

	/// <summary>HID output report that requests the persisted current-limit setting; the response is a polled input report.</summary>
	public const byte GetLimitCommand = 0xAB;

	/// <summary>HID output report that persists a new current-limit setting; the pad echoes the value it settled on.</summary>
	public const byte SetLimitCommand = 0xAC;

	/// <summary>The estimate-report format version this host understands; any other value is rejected rather than interpreted.</summary>
	public const byte SupportedEstimateVersion = 0x01;

	/// <summary>The calibration-blob format version this host understands; any other value is rejected rather than interpreted.</summary>
	public const byte SupportedCalibrationVersion = 0x01;

	/// <summary>Exact size of a firmware calibration blob; a shorter or longer write is refused rather than guessed at.</summary>
	public const int CalibrationBlobSize = 24;

	/// <summary>Brightness value that keeps the brightness currently in effect.</summary>
	public const byte BrightnessKeepCurrent = 0;

	/// <summary>Smallest explicit brightness a request may carry.</summary>
	public const byte MinimumBrightness = 1;

	/// <summary>Largest explicit brightness a request may carry.</summary>
	public const byte MaximumBrightness = 45;

	/// <summary>Timeout value that means the pad's own default timeout applies, for firmware new enough to accept one.</summary>
	public const byte DefaultTestPatternTimeout = 0x00;

	/// <summary>The pad's default test-pattern timeout, in seconds, used when the caller passes <see cref="DefaultTestPatternTimeout"/>.</summary>
	public const byte DefaultTestPatternTimeoutSeconds = 120;

	/// <summary>Longest test-pattern timeout the pad accepts, in seconds.</summary>
	public const byte MaximumTestPatternTimeoutSeconds = 0xFA;

	/// <summary>A current-limit ceiling of zero clears any session ceiling without touching the persisted value.</summary>
	public const byte CeilingDisabled = 0;

	/// <summary>Smallest accepted ceiling, in hundredths of an ampere: the onboarding floor the host validates its own candidates against.</summary>
	public const byte MinimumCeilingHundredMilliamps = 5;

	/// <summary>Largest accepted ceiling, in hundredths of an ampere: the onboarding ceiling the host validates its own candidates against.</summary>
	public const byte MaximumCeilingHundredMilliamps = 25;

	/// <summary>Milliamperes in one unit of the protocol's ceiling field; the field is coarse because that is all current-limiting needs.</summary>
	public const int CeilingUnitMilliamps = 100;

	/// <summary>A dim factor of 100 means the Switch's requested brightness is not reduced.</summary>
	public const byte UndimmedFactorPercent = 100;

	/// <summary>
	/// 0xFFFF is reserved to mean "no estimate", so a genuine draw of 65535 mA cannot be expressed
	/// on the wire.
	/// </summary>
	private const ushort NoEstimateSentinel = 0xFFFF;
	private const byte ReasonOk = 0;
	private const byte ReasonNotCalibrated = 1;
	private const byte ReasonOtherHardware = 2;
	/// <summary>
	/// Bit 0 of the flags byte at offset 3. It is tested on its own, so other bits in that byte do
	/// not affect it.
	/// </summary>
	private const byte CalibrationUsableFlag = 0x01;
	/// <summary>
	/// Bit 1 of the same flags byte. It is independent of the calibration bit, so a test pattern
	/// can be reported as active on an uncalibrated pad.
	/// </summary>
	private const byte TestPatternActiveFlag = 0x02;

	private const int PacketReportIdOffset = 1;
	private const int PacketCommandOffset = 2;
	private const int PacketPayloadOffset = 3;

	// Offsets are absolute within a polled input report, which carries the input report ID and the
	// command echo ahead of the response fields at offset 2.
	private const int VersionOffset = 2;
	private const int FlagsOffset = 3;
	private const int EstimateOffset = 4;
	private const int RedSumOffset = 6;
	private const int GreenSumOffset = 8;
	private const int BlueSumOffset = 10;
	private const int BrightnessOffset = 12;
	private const int ReasonOffset = 13;
	private const int LedProfileIdOffset = 14;
	private const int LedCountOffset = 15;
	/// <summary>
	/// Sixteen bytes is the shortest report that covers the last field read, the LED count at
	/// offset 15. A longer report is accepted and its extra bytes are ignored.
	/// </summary>
	private const int MinimumEstimateResponseLength = LedCountOffset + 1;

	// Calibration response: the report ID and command echo, then the firmware's 24-byte blob verbatim.
	private const int CalibrationBlobOffset = 2;
	/// <summary>
	/// Two header bytes plus the 24-byte blob gives 26 bytes. A shorter report is refused, and
	/// anything past byte 25 is ignored.
	/// </summary>
	private const int MinimumCalibrationResponseLength = CalibrationBlobOffset + CalibrationBlobSize;

	// Offsets within the firmware's packed blob: version (1), identity (2), valid (1), then the
	// current coefficients followed by the saturation ceiling.
	private const int BlobVersionOffset = 0;
	private const int BlobLedProfileIdOffset = 1;
	private const int BlobLedCountOffset = 2;
	private const int BlobValidOffset = 3;
	private const int BlobBaseCurrentOffset = 4;
	private const int BlobRedCoefficientOffset = 6;
	private const int BlobGreenCoefficientOffset = 8;
	private const int BlobBlueCoefficientOffset = 10;
	private const int BlobReferenceSupplyOffset = 12;
	private const int BlobAccessoryCurrentOffset = 14;
	private const int BlobGroupCountOffset = 16;
	/// <summary>
	/// Saturation is a 16-bit field occupying blob bytes 17 and 18. Bytes 19 to 23 are not read,
	/// and they are written as zero.
	/// </summary>
	private const int BlobSaturationOffset = 17;

	// Limit response: command echo, the persisted ceiling, then the dim factor actually applied.
	private const int LimitCeilingOffset = 2;
	private const int LimitDimFactorOffset = 3;
	/// <summary>
	/// Four bytes covers the dim factor at offset 3.
	/// </summary>
	private const int MinimumLimitResponseLength = LimitDimFactorOffset + 1;

	// The rejection status always sits at offset 2, whatever command was refused.
	private const int RejectionStatusOffset = 2;
	/// <summary>
	/// Three bytes covers the status byte at offset 2.
	/// </summary>
	private const int MinimumRejectionResponseLength = RejectionStatusOffset + 1;

	// Test-pattern response: command echo, the status, the effective enable flag, then the effective timeout.
	private const int TestPatternStatusOffset = 2;
	private const int TestPatternEnabledOffset = 3;
	private const int TestPatternTimeoutOffset = 4;
	/// <summary>
	/// Five bytes covers the timeout at offset 4.
	/// </summary>
	private const int MinimumTestPatternResponseLength = TestPatternTimeoutOffset + 1;

	/// <summary>
	/// Builds an output request asking for the current-estimation snapshot. The pad answers on its
	/// input interrupt endpoint with a polled report, so the device selector can pick out the
	/// response and discard events the same way it does for an LED command.
	/// </summary>
	public static byte[] BuildEstimateRequestPacket() =>
		BuildCommandPacket(GetEstimateCommand, ReadOnlySpan<byte>.Empty);

	/// <summary>
	/// Builds an output request for the stored calibration blob. The blob is several times larger
	/// than a bounded event record, so the pad answers with its own polled input report, identified
	/// by command ID rather than by a record type a streaming client might skip.
	/// </summary>
	public static byte[] BuildCalibrationRequestPacket() =>
		BuildCommandPacket(GetCalibrationCommand, ReadOnlySpan<byte>.Empty);

	/// <summary>Builds an output request for the persisted current-limit setting.</summary>
	public static byte[] BuildLimitRequestPacket() =>
		BuildCommandPacket(GetLimitCommand, ReadOnlySpan<byte>.Empty);

	/// <summary>
	/// Builds an output request that stores <paramref name="calibration"/> as the pad's calibration
	/// blob. The pad validates the supply window and curve ranges before committing and answers with
	/// polled rejection evidence when the candidate is refused.
	/// </summary>
	public static byte[] BuildSetCalibrationPacket(PowerCalibration calibration) {
		// The null check runs before any stack allocation or serialisation.
		ArgumentNullException.ThrowIfNull(calibration);
		// The blob lives on the stack only until BuildCommandPacket copies it into the heap
		// packet, so no reference to it escapes.
		Span<byte> blob = stackalloc byte[CalibrationBlobSize];
		// The same writer that onboarding uses fills the blob, so the stored record matches what
		// TryParseCalibrationResponse reads back.
		WriteCalibrationBlob(calibration, blob);
		return BuildCommandPacket(SetCalibrationCommand, blob);
	}

	/// <summary>
	/// Builds an output request that switches the calibration test pattern on (<paramref
	/// name="enable"/> true) or off, overriding the Switch-driven output for
	/// <paramref name="timeoutSeconds"/> seconds while it is on. <paramref name="brightness"/> is
	/// advisory: the pad raises it to its own full display brightness for the duration of the
	/// pattern and restores the Switch's value when the pattern ends.
	/// </summary>
	public static byte[] BuildSetTestPatternPacket(
		bool enable,
		byte red,
		byte green,
		byte blue,
		byte brightness,
		byte timeoutSeconds) {
		// Field order on the wire is enable, red, green, blue, brightness, timeout. No range check
		// is applied here, so brightness and timeout go out exactly as passed, and 0 for either
		// carries the keep-current or default meaning.
		Span<byte> payload = [
			(byte)(enable ? 1 : 0),
			red,
			green,
			blue,
			brightness,
			timeoutSeconds
		];
		return BuildCommandPacket(SetTestPatternCommand, payload);
	}

	/// <summary>
	/// Builds an output request that persists <paramref name="ceilingHundredMilliamps"/> as the
	/// pad's current limit. The pad applies the floor and the onboarding ceiling itself and echoes
	/// the value it settled on; <see cref="CeilingDisabled"/> clears any session ceiling instead of
	/// writing the persisted one.
	/// </summary>
	public static byte[] BuildSetLimitPacket(byte ceilingHundredMilliamps) {
		// The byte is sent as given. IsValidCeiling is the check a caller can apply before
		// building the packet.
		ReadOnlySpan<byte> payload = [ceilingHundredMilliamps];
		return BuildCommandPacket(SetLimitCommand, payload);
	}

	/// <summary>
	/// Whether <paramref name="ceilingHundredMilliamps"/> may be sent as a new limit: zero (the
	/// documented "clear a session ceiling" value), or within the pad's onboarding window of 5–25
	/// hundredths of an ampere. Mirrors the firmware's own policy so an out-of-range candidate can
	/// be refused before a HID write is attempted at all.
	/// </summary>
	public static bool IsValidCeiling(byte ceilingHundredMilliamps) =>
		ceilingHundredMilliamps == CeilingDisabled
		|| (ceilingHundredMilliamps >= MinimumCeilingHundredMilliamps
			&& ceilingHundredMilliamps <= MaximumCeilingHundredMilliamps);

	/// <summary>
	/// Converts a milliampere figure to the wire ceiling unit, clamped into the onboarding window so
	/// a caller can never build a packet the pad would have to refuse.
	/// </summary>
	public static byte ToCeilingHundredMilliamps(int milliamps) =>
		(byte)Math.Clamp(milliamps / CeilingUnitMilliamps, MinimumCeilingHundredMilliamps, MaximumCeilingHundredMilliamps);

	/// <summary>
	/// Parses a current-estimation response. Returns false rather than throwing on anything it does
	/// not recognise — a different response, a shorter report, or an unsupported format version — so
	/// a caller can keep waiting for the report it asked for or keep its previous reading. The
	/// sentinel reading is never returned as <see cref="PowerEstimateAvailability.Calibrated"/>: a
	/// pad that has not been calibrated must not be mistaken for one that read zero.
	/// </summary>
	public static bool TryParseEstimateResponse(
		ReadOnlySpan<byte> report,
		[NotNullWhen(true)] out PowerEstimateSnapshot? snapshot) {
		// The result is cleared before any early return, so a false result always leaves it null.
		snapshot = null;
		if (!IsResponse(report, GetEstimateCommand)
			|| report.Length < MinimumEstimateResponseLength
			|| report[VersionOffset] != SupportedEstimateVersion) {
			return false;
		}

		// The length check above guarantees every offset up to 15 exists, so the reads below
		// cannot go out of range.
		var flags = report[FlagsOffset];
		var calibrationUsable = (flags & CalibrationUsableFlag) != 0;
		// The sentinel is interpreted by ReadEstimate and not here, so the raw value is kept
		// exactly as received.
		var rawMilliamps = BinaryPrimitives.ReadUInt16LittleEndian(report[EstimateOffset..]);
		var reason = report[ReasonOffset];

		snapshot = new PowerEstimateSnapshot(
			ReadEstimate(rawMilliamps, calibrationUsable, reason),
			calibrationUsable,
			(flags & TestPatternActiveFlag) != 0,
			RedSum: BinaryPrimitives.ReadUInt16LittleEndian(report[RedSumOffset..]),
			GreenSum: BinaryPrimitives.ReadUInt16LittleEndian(report[GreenSumOffset..]),
			BlueSum: BinaryPrimitives.ReadUInt16LittleEndian(report[BlueSumOffset..]),
			Brightness: report[BrightnessOffset],
			Identity: new PowerCalibrationIdentity(
				report[LedProfileIdOffset],
				report[LedCountOffset])
		);
		return true;
	}

	/// <summary>
	/// Parses a calibration response, reading every documented field by offset so the host's
	/// geometry constants need not track the firmware's. Returns false for a different response, a
	/// shorter report, or a blob whose version byte is not <see cref="SupportedCalibrationVersion"/>.
	/// </summary>
	public static bool TryParseCalibrationResponse(
		ReadOnlySpan<byte> report,
		[NotNullWhen(true)] out PowerCalibration? calibration) {
		calibration = null;
		if (!IsResponse(report, GetCalibrationCommand)
			|| report.Length < MinimumCalibrationResponseLength) {
			return false;
		}

		// The blob is sliced to exactly 24 bytes, so every blob offset below is relative to report
		// byte 2. For example, blob version 0 is report byte 2, and saturation at 17 is report
		// byte 19.
		var blob = report[CalibrationBlobOffset..(CalibrationBlobOffset + CalibrationBlobSize)];
		// The version is checked only after the length check, so this index is always inside the
		// slice. A wrong version yields false with no partial result.
		if (blob[BlobVersionOffset] != SupportedCalibrationVersion) {
			return false;
		}

		calibration = new PowerCalibration(
			version: blob[BlobVersionOffset],
			identity: new PowerCalibrationIdentity(blob[BlobLedProfileIdOffset], blob[BlobLedCountOffset]),
			isValid: blob[BlobValidOffset] != 0,
			baseCurrentMilliamps: BinaryPrimitives.ReadUInt16LittleEndian(blob[BlobBaseCurrentOffset..]),
			redCoefficientMicroamps: BinaryPrimitives.ReadUInt16LittleEndian(blob[BlobRedCoefficientOffset..]),
			greenCoefficientMicroamps: BinaryPrimitives.ReadUInt16LittleEndian(blob[BlobGreenCoefficientOffset..]),
			blueCoefficientMicroamps: BinaryPrimitives.ReadUInt16LittleEndian(blob[BlobBlueCoefficientOffset..]),
			referenceSupplyMillivolts: BinaryPrimitives.ReadUInt16LittleEndian(blob[BlobReferenceSupplyOffset..]),
			accessoryCurrentMilliamps: BinaryPrimitives.ReadUInt16LittleEndian(blob[BlobAccessoryCurrentOffset..]),
			groupCount: blob[BlobGroupCountOffset],
			saturationMilliamps: BinaryPrimitives.ReadUInt16LittleEndian(blob[BlobSaturationOffset..])
		);
		return true;
	}

	/// <summary>Parses a limit response into the ceiling actually applied and the dim factor it produced.</summary>
	public static bool TryParseLimitResponse(
		ReadOnlySpan<byte> report,
		[NotNullWhen(true)] out PowerLimit? limit) {
		limit = null;
		if (!IsResponse(report, GetLimitCommand) || report.Length < MinimumLimitResponseLength) {
			return false;
		}

		// Both bytes are taken verbatim and are not range-checked against the onboarding window or
		// against 100 percent.
		limit = new PowerLimit(report[LimitCeilingOffset], report[LimitDimFactorOffset]);
		return true;
	}

	/// <summary>Parses the pad's own account of a test-pattern request, which differs from the request when the firmware defaults or caps the timeout.</summary>
	public static bool TryParseTestPatternResponse(
		ReadOnlySpan<byte> report,
		[NotNullWhen(true)] out PowerTestPatternResponse? response) {
		response = null;
		if (!IsResponse(report, SetTestPatternCommand) || report.Length < MinimumTestPatternResponseLength) {
			return false;
		}

		// The status is not interpreted here. A refusal still parses successfully, so the caller
		// must check StatusCode before trusting Enabled.
		response = new PowerTestPatternResponse(
			report[TestPatternStatusOffset],
			report[TestPatternEnabledOffset] != 0,
			report[TestPatternTimeoutOffset]
		);
		return true;
	}

	/// <summary>
	/// Whether <paramref name="report"/> is the pinned rejection for <paramref name="command"/>, and
	/// if so its stable status code. A host that has sent a command should ask this before waiting
	/// for success evidence, so a pad that refused the request can be told why instead of timing out.
	/// </summary>
	public static bool TryParseRejection(ReadOnlySpan<byte> report, byte command, out byte statusCode) {
		// On a false result the status code is always zero.
		statusCode = 0;
		if (!IsResponse(report, command) || report.Length < MinimumRejectionResponseLength) {
			return false;
		}

		// The status is read at the same offset for every command, so one parser serves all
		// refusals.
		statusCode = report[RejectionStatusOffset];
		return true;
	}

	/// <summary>
	/// Serialises a calibration into the blob layout the firmware expects, so the packet writer and
	/// the onboarding picker produce the same record the decoder reads back.
	/// </summary>
	public static void WriteCalibrationBlob(PowerCalibration calibration, Span<byte> destination) {
		ArgumentNullException.ThrowIfNull(calibration);
		// A longer destination is allowed. Only its first 24 bytes are touched and the rest are
		// left as they were.
		if (destination.Length < CalibrationBlobSize) {
			throw new ArgumentException("Destination is shorter than a calibration blob.", nameof(destination));
		}

		Span<byte> blob = destination[..CalibrationBlobSize];
		// Clearing first makes the unused blob bytes zero and keeps stale data in a reused
		// destination from reaching the packet.
		blob.Clear();
		blob[BlobVersionOffset] = calibration.Version;
		blob[BlobLedProfileIdOffset] = calibration.Identity.LedProfileId;
		blob[BlobLedCountOffset] = calibration.Identity.LedCount;
		blob[BlobValidOffset] = (byte)(calibration.IsValid ? 1 : 0);
		WriteUInt16(blob[BlobBaseCurrentOffset..], calibration.BaseCurrentMilliamps);
		WriteUInt16(blob[BlobRedCoefficientOffset..], calibration.RedCoefficientMicroamps);
		WriteUInt16(blob[BlobGreenCoefficientOffset..], calibration.GreenCoefficientMicroamps);
		WriteUInt16(blob[BlobBlueCoefficientOffset..], calibration.BlueCoefficientMicroamps);
		WriteUInt16(blob[BlobReferenceSupplyOffset..], calibration.ReferenceSupplyMillivolts);
		WriteUInt16(blob[BlobAccessoryCurrentOffset..], calibration.AccessoryCurrentMilliamps);
		blob[BlobGroupCountOffset] = calibration.GroupCount;
		WriteUInt16(blob[BlobSaturationOffset..], calibration.SaturationMilliamps);
	}

	private static PowerEstimateReading ReadEstimate(
		ushort rawMilliamps,
		bool calibrationUsable,
		byte reason) {
		// A figure becomes a milliamp reading only when all three checks pass. A sentinel value,
		// an unusable calibration or a nonzero reason falls through to the switch, so an
		// uncalibrated pad is never reported as drawing zero or 65535 mA.
		if (rawMilliamps != NoEstimateSentinel && calibrationUsable && reason == ReasonOk) {
			return PowerEstimateReading.FromMilliamps(rawMilliamps);
		}

		// Reason codes other than the two known ones map to Unknown instead of throwing. A reading
		// that failed the checks above with reason zero also lands here.
		return reason switch {
			ReasonNotCalibrated => PowerEstimateReading.Unavailable(PowerEstimateAvailability.NotCalibrated),
			ReasonOtherHardware => PowerEstimateReading.Unavailable(PowerEstimateAvailability.CalibratedForOtherHardware),
			_ => PowerEstimateReading.Unknown
		};
	}

	private static bool IsResponse(ReadOnlySpan<byte> report, byte command) =>
		report.Length > PacketReportIdOffset &&
		report[0] == 0x03 &&
		report[PacketReportIdOffset] == command;

	/// <summary>
	/// Values are clamped rather than truncated, so an out-of-range int saturates instead of
	/// wrapping. For example, 70000 is written as 65535 and -5 as 0.
	/// </summary>
	private static void WriteUInt16(Span<byte> destination, int value) =>
		BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)Math.Clamp(value, 0, ushort.MaxValue));

	/// <summary>
	/// The buffer is always 65 bytes and zero-filled by the allocation. Byte 0 stays zero, the
	/// marker goes at 1, the command at 2 and the payload from 3. A payload longer than 62 bytes
	/// would make CopyTo throw.
	/// </summary>
	private static byte[] BuildCommandPacket(byte command, ReadOnlySpan<byte> payload) {
		var packet = new byte[65];
		packet[PacketReportIdOffset] = 0x02;
		packet[PacketCommandOffset] = command;
		// Bytes after the payload stay zero, so an empty payload leaves the whole request body
		// zeroed.
		payload.CopyTo(packet.AsSpan(PacketPayloadOffset));
		return packet;
	}
}

/// <summary>
/// The firmware's account of a calibration test-pattern request. The timeout the pad reports is
/// the effective one — it substitutes its default for an omitted timeout and caps what it
/// accepts — so a host that pairs a request with a later snapshot learns what was actually applied.
/// </summary>
/// <param name="StatusCode">The pad's stable status code; anything except its success code means the request was refused and <paramref name="Enabled"/> echoes a refusal the host must not apply.</param>
/// <param name="Enabled">Whether the pattern is in effect after the request; false on an explicit off and on every refusal.</param>
/// <param name="TimeoutSeconds">The timeout actually applied, after the pad's own default and cap; zero on an explicit off.</param>
public sealed record PowerTestPatternResponse(byte StatusCode, bool Enabled, byte TimeoutSeconds);
