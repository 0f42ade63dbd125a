/*
 * Builds the default driving-alert LED rules from a resolved alert target plan. Each rule pairs a
 * telemetry boolean condition, or an always-true condition for flags, with an effect and a target
 * taken from one or more AlertPlacement values. Prefer falls back to a second placement when the
 * first is not resolvable. CombinePlacements merges several placements into one target with
 * per-group single-LED masks. FlashOrEdge turns a placement's edge into either a whole-group flash
 * or a one-LED effect, and the flags rule hands per-flag colors and presentations to a
 * FlagColorMapEffect.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Profiles.Defaults;

public static class EssentialDrivingAlertRules
{
    /// <summary>
    /// Each constant is the Id of one rule returned by Build, which yields exactly these nine
    /// rules.
    /// </summary>
    public const string PitLimiterId = "driving-alert-pit-limiter";
    public const string SpotterLeftId = "driving-alert-spotter-left";
    public const string SpotterRightId = "driving-alert-spotter-right";
    public const string AbsId = "driving-alert-abs-active";
    public const string TractionControlId = "driving-alert-traction-control-active";
    public const string LowFuelId = "driving-alert-low-fuel";
    public const string DrsAvailableId = "driving-alert-drs-available";
    public const string DrsActiveId = "driving-alert-drs-active";
    public const string FlagsId = "driving-alert-flags";

    /// <summary>
    /// Colors are red, green, blue byte triples; White also stands in for the Checkered, Black and
    /// Furled entries of the flag color map.
    /// </summary>
    private static readonly RgbColor Yellow = new(255, 255, 0);
    private static readonly RgbColor Orange = new(255, 165, 0);
    private static readonly RgbColor Magenta = new(255, 0, 255);
    private static readonly RgbColor Red = new(255, 0, 0);
    private static readonly RgbColor LimeGreen = new(50, 205, 50);
    private static readonly RgbColor Blue = new(0, 100, 255);
    private static readonly RgbColor White = new(255, 255, 255);
    private static readonly RgbColor Black = new(0, 0, 0);
    private static readonly RgbColor MeatballOrange = new(255, 140, 0);
    private static readonly RgbColor Green = new(0, 220, 0);

    /// <summary>
    /// StuckFlagCapMs serves twice: as the checkered flag's MaxDisplayMs and as the low fuel rule's
    /// RedisplayAfterMs. FlagAnnounceCapMs caps the white and green flag presentations, and
    /// LowFuelDisplayMs caps the low fuel rule.
    /// </summary>
    private const int StuckFlagCapMs = 60000;
    private const int FlagAnnounceCapMs = 5000;
    private const int LowFuelDisplayMs = 10000;
    private const int LowFuelRedisplayMs = 60000;
    private const int FlashPeriodMs = 400;
    private const int SpotterFlashPeriodMs = 400;
    private const int DrsActiveFlashPeriodMs = 300;
    private const int LowFuelAlternatePeriodMs = 800;
    private const int CheckeredAlternatePeriodMs = 400;
    private const int MeatballFlashPeriodMs = 500;
    private const int BlackFlagPulsePeriodMs = 3000;
    private const int FurledFlagFlashPeriodMs = 400;
    /// <summary>
    /// Priorities for the rules; the pit limiter rule passes a literal 0 instead of a constant, and
    /// ABS and traction control share one value.
    /// </summary>
    private const int FlagPriority = 100;
    private const int AbsTractionControlPriority = 60;
    private const int DrsActivePriority = 55;
    private const int DrsAvailablePriority = 50;
    private const int SpotterPriority = 40;
    private const int LowFuelPriority = 10;

    /// <summary>
    /// Rejects a null plan, then builds the nine rules in a fixed order. Pit limiter and low fuel
    /// take their placement through Prefer, so the warning triangle or warning fuel placement wins
    /// whenever it is resolvable.
    /// </summary>
    public static IReadOnlyList<ConditionalRule<ILedEffect>> Build(AlertTargetResolver.Plan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // ABS and traction control target the same three placements, merged by CombinePlacements,
        // and are the only rules with allowCoDisplay set; they differ only in color, yellow for
        // ABS and magenta for traction control.
        AlertPlacement[] carFlashers = [plan.AbsTcLeft, plan.AbsTcRight, plan.WarningCar];
        // Both DRS rules share the left and right placements: available shows solid lime green,
        // active flashes lime green every 300 ms.
        AlertPlacement[] drsMirrors = [plan.DrsLeft, plan.DrsRight];
        return
        [
            BuildFlash(PitLimiterId, "Pit limiter", IsTrue("Telemetry.PitLimiterActive"), Yellow,
                Prefer(plan.WarningTriangle, plan.PitLimiter), FlashPeriodMs, 0),
            BuildFlash(SpotterLeftId, "Spotter left", IsTrue("Telemetry.SpotterCarLeft"), Orange,
                plan.SpotterLeft, SpotterFlashPeriodMs, SpotterPriority),
            BuildFlash(SpotterRightId, "Spotter right", IsTrue("Telemetry.SpotterCarRight"), Orange,
                plan.SpotterRight, SpotterFlashPeriodMs, SpotterPriority),
            BuildMultiPlacement(AbsId, "ABS active", IsTrue("Telemetry.AbsActive"),
                new SolidColorEffect { Color = Yellow }, carFlashers, AbsTractionControlPriority, allowCoDisplay: true),
            BuildMultiPlacement(TractionControlId, "Traction control active", IsTrue("Telemetry.TractionControlActive"),
                new SolidColorEffect { Color = Magenta }, carFlashers, AbsTractionControlPriority, allowCoDisplay: true),
            BuildLowFuel(Prefer(plan.WarningFuel, plan.LowFuel)),
            BuildMultiPlacement(DrsAvailableId, "DRS available", IsTrue("Telemetry.DrsAvailable"),
                new SolidColorEffect { Color = LimeGreen }, drsMirrors, DrsAvailablePriority),
            BuildMultiPlacement(DrsActiveId, "DRS active", IsTrue("Telemetry.DrsActive"),
                new FlashEffect { OnColor = LimeGreen, OffColor = default, PeriodMs = DrsActiveFlashPeriodMs },
                drsMirrors, DrsActivePriority),
            BuildFlags(plan.FlagsBoth)
        ];
    }

    /// <summary>
    /// Merges placements into one group target in first-seen order. An id's light mask comes from
    /// the first placement that lists it, Whole edges add no mask, and Lights stays null when no id
    /// has one. Example: A with ids g1, g2 and edge First, then B with g2, g3 and edge Mirror,
    /// gives ids g1, g2, g3 and Lights {g1: FirstLed, g2: FirstLed}.
    /// </summary>
    public static RuleTarget CombinePlacements(IEnumerable<AlertPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        var ids = new List<string>();
        var lights = new Dictionary<string, PlacementLight>(StringComparer.Ordinal);
        foreach (var placement in placements)
        {
            foreach (var id in placement.Target.Ids)
            {
                // Skipping repeats keeps ids unique in the target and keeps the first placement's
                // edge for an id that several placements share.
                if (ids.Contains(id, StringComparer.Ordinal)) { continue; }
                ids.Add(id);
                var light = ToPlacementLight(placement.Edge);
                if (light != PlacementLight.Whole) { lights[id] = light; }
            }
        }
        // A target whose ids all light their whole group gets null Lights rather than an empty
        // map.
        return RuleTarget.Groups(ids) with { Lights = lights.Count == 0 ? null : lights };
    }

    /// <summary>
    /// Mirror and any unlisted edge map to Whole, which CombinePlacements leaves out of the mask
    /// map.
    /// </summary>
    private static PlacementLight ToPlacementLight(AlertLedEdge edge) => edge switch
    {
        AlertLedEdge.First => PlacementLight.FirstLed,
        AlertLedEdge.Second => PlacementLight.SecondLed,
        AlertLedEdge.Last => PlacementLight.LastLed,
        _ => PlacementLight.Whole
    };

    /// <summary>
    /// The one effect applies to every group of the combined target; edge masks reach the rule only
    /// through the target built by CombinePlacements.
    /// </summary>
    private static ConditionalRule<ILedEffect> BuildMultiPlacement(string id, string name,
        ConditionExpression when, ILedEffect effect, IEnumerable<AlertPlacement> placements, int priority,
        bool allowCoDisplay = false) =>
        new()
        {
            Id = id,
            Name = name,
            Source = RuleSource.DrivingAlert,
            When = when,
            Then = effect,
            Target = CombinePlacements(placements),
            Priority = priority,
            AllowCoDisplay = allowCoDisplay
        };

    /// <summary>
    /// Rule-owned flag color semantics and per-flag presentations.
    /// </summary>
    public static FlagColorMapEffect BuildFlagColorMap() => new()
    {
        FlagColors = new Dictionary<string, RgbColor>(StringComparer.Ordinal)
        {
            ["Yellow"] = Yellow,
            ["Red"] = Red,
            ["Blue"] = Blue,
            ["White"] = White,
            ["Checkered"] = White,
            ["Orange"] = MeatballOrange,
            ["Black"] = White,
            ["Green"] = Green,
            ["Debris"] = Yellow,
            ["Furled"] = White
        },
        FlagPresentations = new Dictionary<string, FlagPresentation>(StringComparer.Ordinal)
        {
            ["Red"] = new() { Effect = new FlashEffect { OnColor = Red, OffColor = default, PeriodMs = FlashPeriodMs } },
            ["Yellow"] = new() { Effect = new FlashEffect { OnColor = Yellow, OffColor = default, PeriodMs = FlashPeriodMs } },
            ["Blue"] = new() { Effect = new FlashEffect { OnColor = Blue, OffColor = default, PeriodMs = FlashPeriodMs } },
            ["White"] = new() { Effect = new FlashEffect { OnColor = White, OffColor = default, PeriodMs = FlashPeriodMs }, MaxDisplayMs = FlagAnnounceCapMs },
            ["Green"] = new() { Effect = new FlashEffect { OnColor = Green, OffColor = default, PeriodMs = FlashPeriodMs }, MaxDisplayMs = FlagAnnounceCapMs },
            ["Checkered"] = new() { Effect = new AlternatingPairEffect { ColorA = Black, ColorB = White, PeriodMs = CheckeredAlternatePeriodMs }, MaxDisplayMs = StuckFlagCapMs },
            ["Orange"] = new() { Effect = new SegmentedZonesEffect { OuterColor = Black, InnerColor = MeatballOrange, FlashPeriodMs = MeatballFlashPeriodMs } },
            ["Black"] = new() { Effect = new PulseEffect { BaseColor = Black, PeakColor = White, PeriodMs = BlackFlagPulsePeriodMs } },
            ["Debris"] = new() { Effect = new AlternatingPairEffect { ColorA = Red, ColorB = Yellow, PeriodMs = FlashPeriodMs } },
            ["Furled"] = new() { Effect = new FlashEffect { OnColor = White, OffColor = default, PeriodMs = FurledFlagFlashPeriodMs } }
        },
        IdleColor = default
    };

    /// <summary>
    /// The condition is always true, so which flag shows and how is left to the flag color map
    /// effect, and a new map is built on each call. The target is the placement's own target, with
    /// no edge mask added.
    /// </summary>
    private static ConditionalRule<ILedEffect> BuildFlags(AlertPlacement placement) => new()
    {
        Id = FlagsId,
        Name = "Flags",
        Source = RuleSource.DrivingAlert,
        When = Always(),
        Then = BuildFlagColorMap(),
        Target = placement.Target,
        Priority = FlagPriority
    };

    /// <summary>
    /// Single-placement alert: the edge chooses the effect through FlashOrEdge, while the target is
    /// the placement's target as given.
    /// </summary>
    private static ConditionalRule<ILedEffect> BuildFlash(string id, string name, ConditionExpression when,
        RgbColor color, AlertPlacement placement, int periodMs, int priority) => new()
    {
        Id = id,
        Name = name,
        Source = RuleSource.DrivingAlert,
        When = when,
        Then = FlashOrEdge(placement, color, periodMs),
        Target = placement.Target,
        Priority = priority
    };

    /// <summary>
    /// On a Mirror placement low fuel alternates red and yellow every 800 ms; on First, Second or
    /// Last it flashes one red LED; any other edge falls back to a whole-group red flash.
    /// MaxDisplayMs is 10000 and RedisplayAfterMs is 60000.
    /// </summary>
    private static ConditionalRule<ILedEffect> BuildLowFuel(AlertPlacement placement) => new()
    {
        Id = LowFuelId,
        Name = "Low fuel",
        Source = RuleSource.DrivingAlert,
        When = IsTrue("Telemetry.LowFuelWarning"),
        Then = placement.Edge == AlertLedEdge.Mirror
            ? new AlternatingPairEffect { ColorA = Red, ColorB = Yellow, PeriodMs = LowFuelAlternatePeriodMs }
            : FlashOrEdge(placement, Red, LowFuelAlternatePeriodMs),
        Target = placement.Target,
        Priority = LowFuelPriority,
        MaxDisplayMs = LowFuelDisplayMs,
        RedisplayAfterMs = StuckFlagCapMs
    };

    /// <summary>Solid mirror flash, or a solid mask on one end/ordinal of the alert group (single-group targets only).</summary>
    private static ILedEffect FlashOrEdge(AlertPlacement placement, RgbColor color, int periodMs) =>
        placement.Edge switch
        {
            AlertLedEdge.First => new PerLedColorsEffect { Colors = [color], Anchor = LedAnchor.Start, FlashPeriodMs = periodMs },
            AlertLedEdge.Second => new PerLedColorsEffect { Colors = [color], Anchor = LedAnchor.Start, Offset = 1, FlashPeriodMs = periodMs },
            AlertLedEdge.Last => new PerLedColorsEffect { Colors = [color], Anchor = LedAnchor.End, FlashPeriodMs = periodMs },
            _ => new FlashEffect { OnColor = color, OffColor = default, PeriodMs = periodMs } // Mirror / unresolved fallback
        };

    /// <summary>
    /// When neither placement is resolvable, the fallback is still returned without a check.
    /// </summary>
    private static AlertPlacement Prefer(AlertPlacement preferred, AlertPlacement fallback) =>
        preferred.IsResolvable ? preferred : fallback;

    /// <summary>
    /// Condition on one telemetry property, named as a dotted path such as Telemetry.AbsActive,
    /// using the IsTrue operator.
    /// </summary>
    private static SimpleCondition IsTrue(string property) => new()
    {
        Property = property,
        Operator = ComparisonOp.IsTrue
    };

    /// <summary>
    /// Used only by the flags rule; the property is left empty alongside the Always operator.
    /// </summary>
    private static SimpleCondition Always() => new() { Property = string.Empty, Operator = ComparisonOp.Always };
}
