using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// One check on the walk through the wheel: what it is, the frames its LEDs should show while
/// it waits to be answered ([] for a step with no LED side), and — once run — the verdict the
/// check ended with, the reason given, how long it stayed on, and what was named missing.
/// </summary>
public sealed class WheelCheckStep
{
    public WheelCheckStep(WheelCheckStepKind kind, IReadOnlyList<RgbColor[]>? frames = null)
    {
        Kind = kind;
        // Null frames mean the step has no LED side.
        Frames = frames ?? [];
    }

    public WheelCheckStepKind Kind { get; }

    /// <summary>Stable wire name the record names the step by.</summary>
    public string Id => IdOf(Kind);

    public IReadOnlyList<RgbColor[]> Frames { get; }

    /// <summary>True when this step needs the LED session at all.</summary>
    public bool DrivesLeds => Kind is WheelCheckStepKind.WarningLeds
        or WheelCheckStepKind.LedGroups
        or WheelCheckStepKind.Colors
        or WheelCheckStepKind.Red
        or WheelCheckStepKind.Green
        or WheelCheckStepKind.Blue
        or WheelCheckStepKind.White;

    public WheelCheckVerdict Verdict { get; private set; }

    public string? Reason { get; private set; }

    public TimeSpan Duration { get; internal set; }

    /// <summary>What the answer named as missing — empty when nothing is.</summary>
    public IReadOnlyList<string> Missing { get; private set; } = [];

    public bool IsResolved => Verdict != WheelCheckVerdict.Pending;

    /// <summary>
    /// These names go into the record, so renaming one changes stored output; unknown kinds fall
    /// back to the enum name.
    /// </summary>
    public static string IdOf(WheelCheckStepKind kind) => kind switch
    {
        WheelCheckStepKind.Firmware => "firmware",
        WheelCheckStepKind.WarningLeds => "warning-leds",
        WheelCheckStepKind.LedGroups => "led-groups",
        WheelCheckStepKind.Colors => "colors",
        WheelCheckStepKind.Red => "red",
        WheelCheckStepKind.Green => "green",
        WheelCheckStepKind.Blue => "blue",
        WheelCheckStepKind.White => "white",
        WheelCheckStepKind.Screen => "screen",
        WheelCheckStepKind.Touch => "touch",
        WheelCheckStepKind.Input => "input",
        _ => kind.ToString(),
    };

    public void Resolve(WheelCheckVerdict verdict, string? reason = null, IReadOnlyList<string>? missing = null)
    {
        Verdict = verdict;
        Reason = reason;
        // Resolve can be called again and overwrites the earlier verdict, reason and missing list.
        Missing = missing ?? [];
    }
}
