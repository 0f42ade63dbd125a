namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>Read-only result of a shift analysis.</summary>
public sealed record ShiftAnalysis(
    int InferredGearCount,
    IReadOnlyDictionary<int, GearAnalysis> Gears);

/// <summary>Per-gear derived facts; not user-editable.</summary>
public sealed record GearAnalysis(
    float RedlineRpm,
    bool NeedsReview,
    IReadOnlyList<float> UpshiftRpms,
    int[] DwellHistogram,
    float MinRpm,
    float MaxRpm);
