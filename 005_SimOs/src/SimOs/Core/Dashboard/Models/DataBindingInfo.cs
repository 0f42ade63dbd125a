/*
 * Describes one bindable telemetry property (its CLR name, full and short labels, optional unit,
 * format string, category and recommended pod types) and builds the static lookup of all of them.
 * Registry is filled once, during type initialisation, by CreateRegistry, which assigns each entry
 * into an ordinal dictionary. Dimension is not stored; it is recomputed from Unit on every read.
 * Entries that omit FormatString or CompatiblePodTypes get "0" and SingleValue. Some FormatString
 * values are sentinels or TimeSpan patterns rather than numeric formats, so whatever reads them
 * must recognise those cases.
 */
using SimOs.Models;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Metadata for a single bindable IDataPacket property.
/// Used by the dashboard editor to populate property pickers and display
/// human-readable labels next to bound values.
/// Instances are immutable and safe to share across threads.
/// </summary>
public sealed record DataBindingInfo
{
    /// <summary>
    /// The exact CLR property name on <c>CanonicalDataPacket</c>.
    /// Used by <c>BindingEvaluator</c> for reflection lookups.
    /// </summary>
    public required string PropertyName { get; init; }

    /// <summary>
    /// Full human-readable label for the editor UI (e.g. "Water Temp").
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Compact label for constrained UI spaces such as grid column headers.
    /// Typically 2–5 characters, uses abbreviations sim-racers recognise
    /// (THR, BRK, RPM, SPD, etc.).
    /// </summary>
    public required string ShortLabel { get; init; }

    /// <summary>
    /// Engineering unit appended after the value (e.g. "C", "km/h", "%").
    /// <c>null</c> means the property is dimensionless (ratio, ID, timestamp)
    /// and no unit should be shown.
    /// </summary>
    public string? Unit { get; init; }

    /// <summary>Numeric dimension derived from <see cref="Unit"/>, or null for dimensionless values.</summary>
    public MeasurementDimension? Dimension => MeasurementUnitConverter.DimensionForUnitLabel(Unit);

    /// <summary>
    /// .NET standard numeric format string applied to the raw value:
    /// <list type="bullet">
    ///   <item><description><c>"0"</c> — integer, no decimals (temperatures, RPM)</description></item>
    ///   <item><description><c>"0.0"</c> — one decimal place (fuel, speed)</description></item>
    ///   <item><description><c>"0.000"</c> — three decimals (lap time sectors)</description></item>
    ///   <item><description><c>"p0"</c> — whole number percentage; packet already stores 0–100</description></item>
    /// </list>
    /// </summary>
    public string FormatString { get; init; } = "0";

    /// <summary>Semantic grouping used by the editor to organise the binding property list.</summary>
    public required DataBindingCategory Category { get; init; }

    /// <summary>
    /// Pod types for which this binding is a natural fit.
    /// The editor uses this to highlight recommended bindings when the author
    /// adds or repurposes a pod. Unmatched bindings are not hidden; they
    /// appear but are deprioritised in the list.
    /// </summary>
    public IReadOnlyList<PodType> CompatiblePodTypes { get; init; } = [PodType.SingleValue];
    /// <summary>
    /// Entries are assigned through the indexer, so reusing a key would silently replace the
    /// earlier entry instead of throwing as Add would. The dictionary does not enforce that a key
    /// equals its entry's PropertyName; every entry below keeps them identical by hand.
    /// </summary>
    private static Dictionary<string, DataBindingInfo> CreateRegistry()
    {
        // Holds SingleValue and MultiValueGrid. This one array instance is shared by every entry
        // assigned it, namely the clutch, most fuel, temperature and secondary traction-control
        // entries.
        var multiValueOnly = new[] { PodType.SingleValue, PodType.MultiValueGrid };
        // Ordinal comparison is case-sensitive, so a lookup of "speed" does not find "Speed".
        var registry = new Dictionary<string, DataBindingInfo>(StringComparer.Ordinal);


        // The "0" format rounds to whole numbers, so 123.6 renders as "124". Speed is one of the
        // few entries that also recommends SpeedDisplay pods.
        registry["Speed"] = new DataBindingInfo
        {
            PropertyName = "Speed",
            Label = "Speed",
            ShortLabel = "SPD",
            Unit = "km/h",
            FormatString = "0",
            Category = DataBindingCategory.Core,
            CompatiblePodTypes = [PodType.SingleValue, PodType.SpeedDisplay, PodType.MultiValueGrid],
        };

        // The dashboard's gear format ("GEAR") shows R, N, 1, 2...
        registry["Gear"] = new DataBindingInfo
        {
            PropertyName = "Gear",
            Label = "Gear",
            ShortLabel = "GEAR",
            Unit = null,                        // dimensionless symbol; displayed value is "3" or "R"
            FormatString = "GEAR",
            Category = DataBindingCategory.Core,
            CompatiblePodTypes = [PodType.GearIndicator, PodType.SingleValue],
        };

        // Like Speed, RPM renders as a whole number and fits grid pods; it additionally recommends
        // RpmBar.
        registry["Rpm"] = new DataBindingInfo
        {
            PropertyName = "Rpm",
            Label = "RPM",
            ShortLabel = "RPM",
            Unit = null,                        // revolutions per minute — commonly omitted in sim dashboards
            FormatString = "0",
            Category = DataBindingCategory.Core,
            CompatiblePodTypes = [PodType.SingleValue, PodType.RpmBar, PodType.MultiValueGrid],
        };

        // Throttle and brake are identical apart from names and labels. They are the only entries
        // recommending VerticalBars pods.
        registry["ThrottlePercentage"] = new DataBindingInfo
        {
            PropertyName = "ThrottlePercentage",
            Label = "Throttle",
            ShortLabel = "THR",
            Unit = "%",
            FormatString = "p0",
            Category = DataBindingCategory.Core,
            CompatiblePodTypes = [PodType.SingleValue, PodType.VerticalBars],
        };

        // Same unit, format and pod types as throttle.
        registry["BrakePercentage"] = new DataBindingInfo
        {
            PropertyName = "BrakePercentage",
            Label = "Brake",
            ShortLabel = "BRK",
            Unit = "%",
            FormatString = "p0",
            Category = DataBindingCategory.Core,
            CompatiblePodTypes = [PodType.SingleValue, PodType.VerticalBars],
        };

        // Unlike throttle and brake, clutch uses the shared array, so VerticalBars pods are not
        // recommended for it.
        registry["ClutchPercentage"] = new DataBindingInfo
        {
            PropertyName = "ClutchPercentage",
            Label = "Clutch",
            ShortLabel = "CLT",
            Unit = "%",
            FormatString = "p0",
            Category = DataBindingCategory.Core,
            CompatiblePodTypes = multiValueOnly,
        };

        // The format is TimeSpan custom-format syntax, not a numeric one: the backslashes, kept
        // literally by the verbatim string, escape the ":" and "." separators. For example, 83.456
        // seconds as a TimeSpan renders as "1:23.456".
        registry["CurrentLapTime"] = new DataBindingInfo
        {
            PropertyName = "CurrentLapTime",
            Label = "Current Lap",
            ShortLabel = "CUR",
            Unit = null,                        // lap time: m:ss.fff, no single unit label
            FormatString = @"m\:ss\.fff",
            Category = DataBindingCategory.LapTimes,
            CompatiblePodTypes = [PodType.SingleValue, PodType.LapTimesStack],
        };

        // Shares format, category and pod types with the current lap time; only the names differ.
        registry["LastLapTime"] = new DataBindingInfo
        {
            PropertyName = "LastLapTime",
            Label = "Last Lap",
            ShortLabel = "LAST",
            Unit = null,
            FormatString = @"m\:ss\.fff",
            Category = DataBindingCategory.LapTimes,
            CompatiblePodTypes = [PodType.SingleValue, PodType.LapTimesStack],
        };

        // Same shape as the last-lap entry.
        registry["BestLapTime"] = new DataBindingInfo
        {
            PropertyName = "BestLapTime",
            Label = "Best Lap",
            ShortLabel = "BEST",
            Unit = null,
            FormatString = @"m\:ss\.fff",
            Category = DataBindingCategory.LapTimes,
            CompatiblePodTypes = [PodType.SingleValue, PodType.LapTimesStack],
        };

        // Same shape as the other lap-time entries; the value is an estimate rather than a
        // completed lap.
        registry["EstimatedLapTime"] = new DataBindingInfo
        {
            PropertyName = "EstimatedLapTime",
            Label = "Estimated Lap",
            ShortLabel = "EST",
            Unit = null,
            FormatString = @"m\:ss\.fff",
            Category = DataBindingCategory.LapTimes,
            CompatiblePodTypes = [PodType.SingleValue, PodType.LapTimesStack],
        };

        // A three-section custom format (positive;negative;zero): 0.25 gives "+0.250" and -0.1
        // gives "-0.100". A value that rounds to zero in its section, such as 0.0004, is
        // re-formatted by the third section as "0.000".
        registry["DeltaToBest"] = new DataBindingInfo
        {
            PropertyName = "DeltaToBest",
            Label = "Delta to Best",
            ShortLabel = "DELTA",
            Unit = null,
            FormatString = "+0.000;-0.000;0.000",  // sign forced; zero displays without sign
            Category = DataBindingCategory.LapTimes,
            CompatiblePodTypes = [PodType.DeltaDisplay, PodType.SingleValue],
        };

        // Unlike the lap-time entries, the remaining session time uses a sentinel rather than a
        // TimeSpan pattern.
        registry["SessionTimeRemaining"] = new DataBindingInfo
        {
            PropertyName = "SessionTimeRemaining",
            Label = "Time Remaining",
            ShortLabel = "RACE",
            Unit = null,
            FormatString = "CLOCK",             // sentinel consumed by DashboardView.FormatBoundValue
            Category = DataBindingCategory.Session,
            CompatiblePodTypes = [PodType.SessionTimer, PodType.SingleValue],
        };

        // No FormatString is set, so the default "0" applies and a position of 3 renders as "3".
        registry["Position"] = new DataBindingInfo
        {
            PropertyName = "Position",
            Label = "Position",
            ShortLabel = "POS",
            Unit = null,
            Category = DataBindingCategory.Session,
            CompatiblePodTypes = [PodType.PositionDisplay, PodType.SingleValue],
        };

        // Its Label "Current Lap" is the same as the CurrentLapTime entry's. The editor can tell
        // them apart only by ShortLabel (LAP versus CUR) and category (Session versus LapTimes);
        // the keys themselves do not collide.
        registry["CurrentLap"] = new DataBindingInfo
        {
            PropertyName = "CurrentLap",
            Label = "Current Lap",
            ShortLabel = "LAP",
            Unit = null,
            Category = DataBindingCategory.Session,
            CompatiblePodTypes = [PodType.LapCounter, PodType.SingleValue],
        };

        // In a single-section custom format the "+" is a literal, so 1.2 renders as "+1.200".
        registry["GapAhead"] = new DataBindingInfo
        {
            PropertyName = "GapAhead",
            Label = "Gap Ahead",
            ShortLabel = "GAP+",
            Unit = null,
            FormatString = "+0.000",            // explicit + sign
            Category = DataBindingCategory.Session,
            CompatiblePodTypes = [PodType.GapDisplay, PodType.SingleValue],
        };

        // The leading "-" is likewise a literal, so a gap of 0.8 renders as "-0.800".
        registry["GapBehind"] = new DataBindingInfo
        {
            PropertyName = "GapBehind",
            Label = "Gap Behind",
            ShortLabel = "GAP-",
            Unit = null,
            FormatString = "-0.000",
            Category = DataBindingCategory.Session,
            CompatiblePodTypes = [PodType.GapDisplay, PodType.SingleValue],
        };

        // Renders one decimal place, so 12.34 becomes "12.3". Fuel level is the only fuel entry
        // that recommends FuelGauge pods.
        registry["FuelLevel"] = new DataBindingInfo
        {
            PropertyName = "FuelLevel",
            Label = "Fuel Level",
            ShortLabel = "FUEL",
            Unit = "L",
            FormatString = "0.0",
            Category = DataBindingCategory.Fuel,
            CompatiblePodTypes = [PodType.FuelGauge, PodType.SingleValue, PodType.MultiValueGrid],
        };

        // Renders two decimals, so 2.456 becomes "2.46".
        registry["FuelPerLap"] = new DataBindingInfo
        {
            PropertyName = "FuelPerLap",
            Label = "Fuel Per Lap",
            ShortLabel = "F/LAP",
            Unit = "L",
            FormatString = "0.00",
            Category = DataBindingCategory.Fuel,
            CompatiblePodTypes = multiValueOnly,
        };

        // This is a lap count, so Unit stays null even though the value is fractional; 4.74
        // renders as "4.7".
        registry["FuelLapsRemaining"] = new DataBindingInfo
        {
            PropertyName = "FuelLapsRemaining",
            Label = "Laps Remaining",
            ShortLabel = "LAPS",
            Unit = null,
            FormatString = "0.0",
            Category = DataBindingCategory.Fuel,
            CompatiblePodTypes = multiValueOnly,
        };

        // Same three-section layout as the lap delta, at one decimal: -1.26 gives "-1.3", and 0.04
        // rounds to zero and gives "0.0" without a sign.
        registry["FuelDelta"] = new DataBindingInfo
        {
            PropertyName = "FuelDelta",
            Label = "Fuel Delta",
            ShortLabel = "F+/-",
            Unit = "L",
            FormatString = "+0.0;-0.0;0.0",
            Category = DataBindingCategory.Fuel,
            CompatiblePodTypes = multiValueOnly,
        };

        // Same unit and format as fuel level, but without the FuelGauge recommendation.
        registry["FuelToFinish"] = new DataBindingInfo
        {
            PropertyName = "FuelToFinish",
            Label = "Fuel to Finish",
            ShortLabel = "F.FIN",
            Unit = "L",
            FormatString = "0.0",
            Category = DataBindingCategory.Fuel,
            CompatiblePodTypes = multiValueOnly,
        };

        // Sets "0" explicitly even though it is the default, so 7.6 renders as "8".
        registry["EstimatedLapsRemaining"] = new DataBindingInfo
        {
            PropertyName = "EstimatedLapsRemaining",
            Label = "Est. Laps Remaining",
            ShortLabel = "E.LAP",
            Unit = null,
            FormatString = "0",
            Category = DataBindingCategory.Fuel,
            CompatiblePodTypes = multiValueOnly,
        };

        // Uses the same "%" unit and "p0" format as the pedal entries.
        registry["ExtraLapProbability"] = new DataBindingInfo
        {
            PropertyName = "ExtraLapProbability",
            Label = "Extra Lap Prob.",
            ShortLabel = "XTRA",
            Unit = "%",
            FormatString = "p0",
            Category = DataBindingCategory.Fuel,
            CompatiblePodTypes = multiValueOnly,
        };

        // All four temperature entries use unit "C", whole-number formatting and the shared array,
        // so they differ only in names and labels.
        registry["WaterTemp"] = new DataBindingInfo
        {
            PropertyName = "WaterTemp",
            Label = "Water Temp",
            ShortLabel = "WATER",
            Unit = "C",
            FormatString = "0",
            Category = DataBindingCategory.Temperatures,
            CompatiblePodTypes = multiValueOnly,
        };

        // Same shape as water temperature.
        registry["OilTemp"] = new DataBindingInfo
        {
            PropertyName = "OilTemp",
            Label = "Oil Temp",
            ShortLabel = "OIL",
            Unit = "C",
            FormatString = "0",
            Category = DataBindingCategory.Temperatures,
            CompatiblePodTypes = multiValueOnly,
        };

        // Same shape as water temperature.
        registry["TrackTemp"] = new DataBindingInfo
        {
            PropertyName = "TrackTemp",
            Label = "Track Temp",
            ShortLabel = "TRACK",
            Unit = "C",
            FormatString = "0",
            Category = DataBindingCategory.Temperatures,
            CompatiblePodTypes = multiValueOnly,
        };

        // Same shape as water temperature.
        registry["AirTemp"] = new DataBindingInfo
        {
            PropertyName = "AirTemp",
            Label = "Air Temp",
            ShortLabel = "AIR",
            Unit = "C",
            FormatString = "0",
            Category = DataBindingCategory.Temperatures,
            CompatiblePodTypes = multiValueOnly,
        };

        // Bias uses "%" like the pedal entries, but not their "p0" format.
        registry["BrakeBias"] = new DataBindingInfo
        {
            PropertyName = "BrakeBias",
            Label = "Brake Bias",
            ShortLabel = "BIAS",
            Unit = "%",
            FormatString = "N%1",
            Category = DataBindingCategory.CarSettings,
            CompatiblePodTypes = [PodType.BrakeBiasDisplay, PodType.SingleValue],
        };

        // No FormatString is set, so the level prints through the default "0". It is the only
        // traction-control entry that recommends a dedicated display pod.
        registry["TractionControlLevel"] = new DataBindingInfo
        {
            PropertyName = "TractionControlLevel",
            Label = "Traction Control",
            ShortLabel = "TC",
            Unit = null,                        // level index, not a physical quantity
            Category = DataBindingCategory.CarSettings,
            CompatiblePodTypes = [PodType.TractionControlDisplay, PodType.SingleValue, PodType.MultiValueGrid],
        };

        // Secondary traction-control level; it takes the shared array rather than a dedicated pod
        // type.
        registry["TractionControlLevel2"] = new DataBindingInfo
        {
            PropertyName = "TractionControlLevel2",
            Label = "Traction Control 2",
            ShortLabel = "TC2",
            Unit = null,
            Category = DataBindingCategory.CarSettings,
            CompatiblePodTypes = multiValueOnly,
        };

        // Same shape as the second traction-control level.
        registry["TractionControlLevel3"] = new DataBindingInfo
        {
            PropertyName = "TractionControlLevel3",
            Label = "Traction Control 3",
            ShortLabel = "TC3",
            Unit = null,
            Category = DataBindingCategory.CarSettings,
            CompatiblePodTypes = multiValueOnly,
        };

        // Default "0" format; recommends AbsDisplay pods.
        registry["AbsLevel"] = new DataBindingInfo
        {
            PropertyName = "AbsLevel",
            Label = "ABS Level",
            ShortLabel = "ABS",
            Unit = null,
            Category = DataBindingCategory.CarSettings,
            CompatiblePodTypes = [PodType.AbsDisplay, PodType.SingleValue],
        };

        // Default "0" format; recommends EngineMapDisplay pods.
        registry["EngineMap"] = new DataBindingInfo
        {
            PropertyName = "EngineMap",
            Label = "Engine Map",
            ShortLabel = "MAP",
            Unit = null,
            Category = DataBindingCategory.CarSettings,
            CompatiblePodTypes = [PodType.EngineMapDisplay, PodType.SingleValue],
        };

        // Placed last but filed under Session, so the editor groups it with position and lap
        // count, not with car settings.
        registry["IncidentCount"] = new DataBindingInfo
        {
            PropertyName = "IncidentCount",
            Label = "Incidents",
            ShortLabel = "INC",
            Unit = null,
            Category = DataBindingCategory.Session,
            CompatiblePodTypes = [PodType.IncidentCounter, PodType.SingleValue],
        };

        // The mutable dictionary is handed out only through Registry's read-only interface, and
        // this method runs once, during type initialisation.
        return registry;
    }

    /// <summary>
    /// Read-only dictionary mapping <c>PropertyName</c> to metadata.
    /// Keyed exactly to CLR property names — use <c>StringComparison.Ordinal</c>
    /// when looking up from a saved <c>.simdash</c> file.
    /// </summary>
    public static IReadOnlyDictionary<string, DataBindingInfo> Registry { get; } = CreateRegistry();
}
