/*
 * Declares two sealed positional records, whose init-only properties make these settings immutable
 * and compared by value.
 */
namespace SimOs.Models.Data;

public sealed record ClutchAdcLayout(int Left, int Right);

public sealed record AnalogButtonLayout(
    int Button,
    int PressPercent,
    AnalogButtonRole Role,
    int AdcChannel,
    int ReleasePercent,
    int MinimumTravel);
