/*
 * Holds the fixed LED look of each of eleven flag types (colours, pattern, and whether it persists
 * as state) and a separate ordering of those same types. Both tables are built once in static
 * readonly fields and handed out as read-only views. Get finds an entry by position, not by
 * searching on Type, so the definition list must stay in step with the numeric values of FlagType.
 */
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Dashboard.Flags;

/// <summary>
/// Static catalog of visual configurations for all flag types.
/// </summary>
public static class FlagVisualCatalog
{
    /// <summary>
    /// TelemetryProperty names the telemetry flag field. A default RgbColor() as the secondary
    /// colour is used by single-colour patterns.
    /// </summary>
    private static readonly IReadOnlyList<FlagVisualConfig> definitions = new List<FlagVisualConfig>
    {
        new FlagVisualConfig(
            FlagType.Green,
            "Green",
            "FlagGreen",
            new RgbColor(0, 220, 0),
            new RgbColor(),
            FlagPattern.Flash,
            PersistsAsState: true),

        new FlagVisualConfig(
            FlagType.Yellow,
            "Yellow",
            "FlagYellow",
            new RgbColor(255, 220, 0),
            new RgbColor(),
            FlagPattern.Flash),

        new FlagVisualConfig(
            FlagType.Blue,
            "Blue",
            "FlagBlue",
            new RgbColor(0, 100, 255),
            new RgbColor(),
            FlagPattern.Flash),

        new FlagVisualConfig(
            FlagType.White,
            "White",
            "FlagWhite",
            new RgbColor(255, 255, 255),
            new RgbColor(),
            FlagPattern.Flash,
            PersistsAsState: true),

        new FlagVisualConfig(
            FlagType.Black,
            "Black",
            "FlagBlack",
            new RgbColor(0, 0, 0),
            new RgbColor(255, 255, 255),
            FlagPattern.Pulse),

        new FlagVisualConfig(
            FlagType.Red,
            "Red",
            "FlagRed",
            new RgbColor(255, 0, 0),
            new RgbColor(),
            FlagPattern.Flash),

        new FlagVisualConfig(
            FlagType.Orange,
            "Orange",
            "FlagOrange",
            new RgbColor(255, 140, 0),
            new RgbColor(0, 0, 0),
            FlagPattern.Segmented),

        new FlagVisualConfig(
            FlagType.Checkered,
            "Checkered",
            "FlagCheckered",
            new RgbColor(0, 0, 0),
            new RgbColor(255, 255, 255),
            FlagPattern.Checkered,
            PersistsAsState: true),

        new FlagVisualConfig(
            FlagType.Debris,
            "Debris",
            "FlagDebris",
            new RgbColor(255, 0, 0),
            new RgbColor(255, 255, 0),
            FlagPattern.Alternating),

        new FlagVisualConfig(
            FlagType.Disqualification,
            "Disqualification",
            "FlagDisqualification",
            new RgbColor(0, 0, 0),
            new RgbColor(255, 255, 255),
            FlagPattern.Cross,
            PersistsAsState: true),

        new FlagVisualConfig(
            FlagType.Furled,
            "Furled",
            "FlagFurled",
            new RgbColor(255, 255, 255),
            new RgbColor(),
            FlagPattern.Flash)
    }.AsReadOnly();

    /// <summary>
    /// Runs from Red at index 0 down to Green at index 10 and names each of the eleven types
    /// exactly once; the catalog only exposes this order, so any ranking is done by its callers.
    /// </summary>
    private static readonly FlagType[] priorityOrder =
    {
        FlagType.Red,
        FlagType.Disqualification,
        FlagType.Black,
        FlagType.Furled,
        FlagType.Yellow,
        FlagType.Debris,
        FlagType.Orange,
        FlagType.Blue,
        FlagType.White,
        FlagType.Checkered,
        FlagType.Green
    };

    /// <summary>
    /// Entries come back in definition order, which is the same order Get's index arithmetic relies
    /// on; reordering the list changes what Get returns.
    /// </summary>
    public static IReadOnlyList<FlagVisualConfig> All => definitions;

    /// <summary>
    /// Correct only while FlagType values start at 1 and follow the list order: value 1 reads index
    /// 0 (Green), and value 11 reads index 10 (Furled). Values below 1 or above 11 make the indexer
    /// throw.
    /// </summary>
    public static FlagVisualConfig Get(FlagType type) => definitions[(int)type - 1];

    /// <summary>
    /// Each call returns the same array instance, typed as read-only.
    /// </summary>
    public static IReadOnlyList<FlagType> PriorityOrder => priorityOrder;
}
