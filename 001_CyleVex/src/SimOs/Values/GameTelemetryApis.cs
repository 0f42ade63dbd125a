/*
 * Holds the identifier strings for telemetry sources, mixing mode selectors (Auto, None, Debug)
 * with per-game keys, and gathers all eleven constants into one read-only list in declaration
 * order.
 */
namespace SimOs.Values;

internal static class GameTelemetryApis {
    public const string Auto = "Auto";
    public const string None = "None";
    public const string Debug = "Debug";
    public const string IRacing = "IRacing";
    public const string RFactor2 = "rFactor2";
    public const string Lmu = "lmu";
    public const string Ac1 = "ac1";
    public const string Acc = "acc";
    public const string AcEvo = "acevo";
    public const string AcRally = "acrally";
    public const string Ams2 = "ams2";

    /// <summary>
    /// Entries mix casing ("IRacing" beside "lmu"), so whether a value matches one of them depends
    /// on the string comparer used.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Auto,
        None,
        Debug,
        IRacing,
        RFactor2,
        Lmu,
        Ac1,
        Acc,
        AcEvo,
        AcRally,
        Ams2,
    ];
}
