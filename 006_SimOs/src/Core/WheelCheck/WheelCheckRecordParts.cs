namespace SimOs.Core.WheelCheck;

/// <summary>The app that ran the check: its version and release type.</summary>
public sealed record WheelCheckRecordApp(string Version, string ReleaseType);

/// <summary>The machine the check ran on, and whether it was in manufacturing mode.</summary>
public sealed record WheelCheckRecordStation(string MachineName, bool ManufacturingMode);

/// <summary>The LED map the wheel was checked against.</summary>
public sealed record WheelCheckRecordLedMap(string Key, int Version, int ProfileLedCount);

/// <summary>The wheel under test.</summary>
public sealed record WheelCheckRecordWheel
{
	public string? Serial { get; init; }
	public string? Model { get; init; }
	public string? WheelType { get; init; }
	public string? Firmware { get; init; }
	public bool FirmwareWalled { get; init; }
	public WheelCheckRecordLedMap? LedMap { get; init; }
	public string? LedSource { get; init; }
	public bool HasDisplay { get; init; }
}

/// <summary>One step's outcome; Missing lists what the tester reported absent, or is null.</summary>
public sealed record WheelCheckRecordStep(
	string Id,
	WheelCheckVerdict Verdict,
	string? Reason,
	long DurationMs,
	IReadOnlyList<string>? Missing);
