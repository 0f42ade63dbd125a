using SimOs.Models.Enums;

namespace SimOs.Models;

/// <summary>
/// One catalogue entry of Values/Constants.WheelVersions: a wheel model, its art and its controls.
/// EncoderDisplayOrder holds, per physical encoder slot, the zero-based label position it shows
/// under; null means slots and labels agree. SupportsTouch: whether its dashboard takes touch.
/// </summary>
public readonly record struct Wheel(
    int Id,
    string Name,
    string ImageSource,
    string NameImageSource,
    WheelType? WheelType,
    int? EncoderCount,
    bool SupportsLed,
    bool SupportsDashboard,
    bool HasDisplay,
    int Height,
    int? LeftClutchButtonNumber,
    int? RightClutchButtonNumber,
    string? LedMapKey,
    double MaximumTravel,
    IReadOnlyList<int> EncoderDetents,
    bool SupportsSegmentedEncoderDial = false,
    IReadOnlyList<int>? EncoderDisplayOrder = null,
    bool SupportsUltralinkCommands = true,
    bool SupportsTouch = true)
{
    public Wheel WithName(string name) => this with { Name = name };

    /// <summary>One-based label number of the encoder in the given slot.</summary>
    public int EncoderDisplayNumber(int slot) =>
        EncoderDisplayOrder is { } order && slot >= 0 && slot < order.Count ? order[slot] + 1 : slot + 1;

    public static int EncoderDisplayNumberOf(Wheel? wheel, int slot) =>
        wheel is { } known ? known.EncoderDisplayNumber(slot) : slot + 1;

    /// <summary>The same wheel once the firmware reports its encoder slots in label order.</summary>
    public Wheel WithEncoderSlotsInLabelOrder()
    {
        if (EncoderDisplayOrder is not { } order || order.Count != EncoderDetents.Count)
            return this with { EncoderDisplayOrder = null };

        var detents = new int[order.Count];
        for (var slot = 0; slot < order.Count; slot++)
            detents[order[slot]] = EncoderDetents[slot];
        return this with { EncoderDetents = detents, EncoderDisplayOrder = null };
    }
}
