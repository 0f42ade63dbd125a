using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// Lays out the steps of one check from what the wheel has. A step the wheel cannot take is
/// resolved as Skipped up front with the reason the record shows; the firmware step is answered
/// from the gate at once.
/// </summary>
public static class WheelCheckStepBuilder
{
	public static IReadOnlyList<WheelCheckStep> Build(WheelCheckParts parts, WheelCheckAudience audience)
	{
		ArgumentNullException.ThrowIfNull(parts);
		var steps = new List<WheelCheckStep>();

		var firmware = new WheelCheckStep(WheelCheckStepKind.Firmware);
		if (parts.FirmwareWalled)
			firmware.Resolve(WheelCheckVerdict.Fail, WheelCheckReasons.FirmwareWalled);
		else
			firmware.Resolve(WheelCheckVerdict.Pass);
		steps.Add(firmware);

		var ledCount = parts.Map?.ProfileLedCount ?? 0;
		var ledSkip = ledCount == 0 ? WheelCheckReasons.NoLeds
			: parts.LedAccess == WheelCheckLedAccess.SimHubOwns ? WheelCheckReasons.SimHubOwns
			: parts.LedAccess == WheelCheckLedAccess.SimHubRunning ? WheelCheckReasons.SimHubRunning
			: parts.FirmwareWalled ? WheelCheckReasons.FirmwareWalled
			: null;

		// The warning LEDs light one at a time, in map order.
		var warningFrames = new List<RgbColor[]>();
		foreach (var group in parts.Map?.GetAllGroups() ?? [])
		{
			if (group.Role != LedGroupRole.Warning)
				continue;
			foreach (var index in group.Indices)
			{
				if (index < 0 || index >= ledCount)
					continue;
				var frame = new RgbColor[ledCount];
				frame[index] = new RgbColor(255, 255, 255);
				warningFrames.Add(frame);
			}
		}

		var groupFrames = new List<RgbColor[]>();
		foreach (var group in parts.Map?.GetAllGroups() ?? [])
		{
			var frame = new RgbColor[ledCount];
			foreach (var index in group.Indices)
			{
				if (index >= 0 && index < ledCount)
					frame[index] = new RgbColor(255, 255, 255);
			}
			groupFrames.Add(frame);
		}

		Add(steps, WheelCheckStepKind.WarningLeds, warningFrames.Count > 0 ? ledSkip : ledSkip ?? WheelCheckReasons.NoLeds, warningFrames);
		Add(steps, WheelCheckStepKind.LedGroups, groupFrames.Count > 0 ? ledSkip : ledSkip ?? WheelCheckReasons.NoLeds, groupFrames);
		Add(steps, WheelCheckStepKind.Red, ledSkip, [Solid(ledCount, 255, 0, 0)]);
		Add(steps, WheelCheckStepKind.Green, ledSkip, [Solid(ledCount, 0, 255, 0)]);
		Add(steps, WheelCheckStepKind.Blue, ledSkip, [Solid(ledCount, 0, 0, 255)]);
		Add(steps, WheelCheckStepKind.White, ledSkip, [Solid(ledCount, 255, 255, 255)]);
		Add(steps, WheelCheckStepKind.Colors, ledSkip,
			[Solid(ledCount, 255, 0, 0), Solid(ledCount, 0, 255, 0), Solid(ledCount, 0, 0, 255)]);

		Add(steps, WheelCheckStepKind.Screen, parts.HasDisplay ? null : WheelCheckReasons.NoScreen, null);
		if (parts.HasDisplay && parts.HasTouch)
			Add(steps, WheelCheckStepKind.Touch, null, null);
		Add(steps, WheelCheckStepKind.Input, parts.HasInput ? null : WheelCheckReasons.NoInput, null);
		return steps;
	}

	private static void Add(List<WheelCheckStep> steps, WheelCheckStepKind kind, string? skipReason, IReadOnlyList<RgbColor[]>? frames)
	{
		var step = new WheelCheckStep(kind, skipReason is null ? frames : null);
		if (skipReason is not null)
			step.Resolve(WheelCheckVerdict.Skipped, skipReason);
		steps.Add(step);
	}

	private static RgbColor[] Solid(int count, byte r, byte g, byte b)
	{
		var frame = new RgbColor[count];
		Array.Fill(frame, new RgbColor(r, g, b));
		return frame;
	}
}
