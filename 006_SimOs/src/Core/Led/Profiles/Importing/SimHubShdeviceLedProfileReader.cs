/*
 * Parses a SimHub `.shdevice` JSON document and turns each profile found under the known surfaces
 * into an LedProfile whose rules pair a condition with an LED effect. Read walks the surfaces in a
 * fixed order. ReadProfile then calls Visit on every top-level container. Visit sends each
 * container to one of three paths: Descend for pass-through groups, ExtendGates for selector
 * groups that add a condition, or EmitLeaf for effect containers that become rules. Each rule's
 * condition is the AND of the gates collected along its path. Trigger formulas are parsed by
 * regex-based JavaScript and NCalc-style readers, and every translated or discarded feature is
 * logged into one ImportReport shared by all profiles of a read.
 */
namespace SimOs.Core.Led.Profiles.Importing;

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using SimOs.Models.Data.Commands.Led;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Defaults;

/// <summary>
/// Reads the profile section of a SimHub <c>.shdevice</c> file and translates it into simOS LED
/// profiles. Visual design is discarded: the translatable part is the selection logic — which
/// containers act in which context, and which values drive them.
/// </summary>
public static partial class SimHubShdeviceLedProfileReader
{
    /// <summary>
    /// Surface order fixes the order of profiles in the result. The names are looked up with
    /// JsonElement.TryGetProperty, which matches case-sensitively.
    /// </summary>
    private static readonly string[] Surfaces = ["leds", "buttons", "encoders", "matrix", "raw"];
    /// <summary>
    /// All three names begin with "Groups.", so Visit must test them before its generic "Groups."
    /// selector branch. Otherwise they would reach ExtendGates and drop through its default case.
    /// </summary>
    private static readonly string[] TransformGroups = ["Groups.BrightnessGroup", "Groups.MirrorGroup", "Groups.RemapGroup"];
    private const string StructuralGroup = "Base.Group";
    private const string RawStructuralGroup = "GroupContainer";

    /// <summary>
    /// SimHub telemetry properties mapped to simOS condition properties. Properties absent from
    /// this map cause the containing condition to drop.
    /// </summary>
    private static readonly Dictionary<string, string> TelemetryProperties =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["PitLimiterOn"] = "Telemetry.PitLimiterActive",
            ["DataCorePlugin.GameData.PitLimiterOn"] = "Telemetry.PitLimiterActive",
            ["Rpms"] = "Telemetry.Rpm",
            ["DataCorePlugin.GameData.Rpms"] = "Telemetry.Rpm",
            ["Gear"] = "Telemetry.Gear",
            ["DataCorePlugin.GameData.Gear"] = "Telemetry.Gear",
            ["CarModel"] = "Telemetry.CarName",
            ["DataCorePlugin.GameData.CarModel"] = "Telemetry.CarName",
            ["DataCorePlugin.CurrentGame"] = "Telemetry.SimId",
        };

    /// <summary>
    /// Mapped properties compared as text. Only Equals and NotEquals are accepted for them. Every
    /// other mapped property needs a numeric comparison value in TryBuildComparison.
    /// </summary>
    private static readonly string[] StringProperties =
        ["Telemetry.CarName", "Telemetry.SimId"];

    /// <summary>SimHub <c>GameSupportPlugin.GameManager.GameMapping</c> keys onto simOS sim ids.</summary>
    private static readonly Dictionary<string, string> SimHubGameIds =
        new(StringComparer.Ordinal)
        {
            ["IRacing"] = "IRacing",
            ["RFactor2"] = "rFactor2",
            ["LMU"] = "lmu",
            ["AssettoCorsa"] = "ac1",
            ["AssettoCorsaCompetizione"] = "acc",
            ["AssettoCorsaEVO"] = "acevo",
            ["AssettoCorsaRally"] = "acrally",
            ["Automobilista2"] = "ams2",
        };

    /// <summary>Gear value strings onto simOS's numeric <c>Telemetry.Gear</c>.</summary>
    private static readonly Dictionary<string, double> GearValues =
        new(StringComparer.Ordinal) { ["R"] = -1, ["N"] = 0 };

    /// <summary>
    /// Functions of SimHub's calculated-properties grammar that have no simOS condition equivalent
    /// and therefore drop a formula.
    /// </summary>
    private static readonly string[] UnsupportedFunctions =
        ["inertia", "isincreasing", "isdecreasing", "changed", "in", "format", "smooth"];

    /// <summary>
    /// Throws for a null or blank input. JsonDocument.Parse throws JsonException on malformed JSON,
    /// and GetRequiredObject throws when "Settings" is missing or not an object.
    /// </summary>
    public static SimHubShdeviceLedProfileReadResult Read(string json, string wheelKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        ArgumentException.ThrowIfNullOrWhiteSpace(wheelKey);

        // The document is disposed when Read returns, so every value taken from its elements is
        // converted to strings, numbers or models before then.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var settings = GetRequiredObject(root, "Settings");
        // An optional "LEDS" object holds the surfaces. When it is absent, the surfaces are looked
        // for directly under "Settings".
        var ledsRoot = TryGetObject(settings, "LEDS", out var leds) ? leds : settings;
        var deviceType = GetString(root, "DeviceTypeName") ?? string.Empty;

        var profiles = new List<LedProfile>();
        var report = new ImportReport();
        foreach (var surface in Surfaces)
        {
            // A surface that is missing, or has no "Profiles" array, is skipped with no report
            // entry.
            if (!TryGetObject(ledsRoot, surface, out var surfaceElement)
                || !TryGetArray(surfaceElement, "Profiles", out var profilesArray))
            {
                continue;
            }

            // The index restarts at 0 for each surface. ProfileScope puts both surface and index
            // into rule ids, which keeps ids from two surfaces' first profiles apart.
            var index = 0;
            foreach (var sourceProfile in profilesArray.EnumerateArray())
            {
                profiles.Add(ReadProfile(sourceProfile, wheelKey, surface, index++, report));
            }
        }

        return new SimHubShdeviceLedProfileReadResult(deviceType, profiles, report.Summaries, report.Mapped, report.Dropped);
    }

    /// <summary>
    /// Builds one profile from one source profile. It counts every nested container for the
    /// summary, visits the top-level containers with an empty gate list and enabled set to true,
    /// and collects the rules they emit in document order.
    /// </summary>
    private static LedProfile ReadProfile(
        JsonElement sourceProfile,
        string wheelKey,
        string surface,
        int profileIndex,
        ImportReport report)
    {
        var name = GetString(sourceProfile, "Name") ?? "Unnamed SimHub profile";
        var scope = new ProfileScope(name, surface, profileIndex, report);
        var rules = new List<ConditionalRule<ILedEffect>>();
        var containerCount = 0;

        // For a matrix profile, the drop is recorded but its containers are still visited below.
        if (string.Equals(surface, "matrix", StringComparison.OrdinalIgnoreCase))
        {
            scope.Drop("LED matrix surface", null, "The LED matrix is a separate surface from the RPM strip and has no simOS rule target.");
        }

        if (TryGetArray(sourceProfile, "LedContainers", out var children))
        {
            foreach (var child in children.EnumerateArray())
            {
                // The count covers every nested container, including ones later dropped or
                // skipped.
                containerCount += CountContainers(child);
                Visit(child, scope, [], enabled: true, rules);
            }
        }

        // A missing or unparsable ProfileId gets a fresh version 7 GUID, so reading the same file
        // twice gives that profile a different id each time.
        var profileId = TryGetGuid(sourceProfile, "ProfileId") ?? Guid.CreateVersion7();
        report.Summaries.Add(new SimHubShdeviceProfileSummary(profileId, name, surface, containerCount));

        return new LedProfile
        {
            Id = profileId,
            Name = name,
            Author = "SimHub",
            Game = GetString(sourceProfile, "GameCode"),
            WheelKey = wheelKey,
            Rules = rules,
        };
    }

    /// <summary>
    /// Counts the container itself plus all descendants, recursively. For example, a group holding
    /// two leaves, one of which holds one child, counts 1 + 1 + (1 + 1) = 4.
    /// </summary>
    private static int CountContainers(JsonElement container)
    {
        var count = 1;
        if (TryGetArray(container, "LedContainers", out var children))
        {
            foreach (var child in children.EnumerateArray())
            {
                count += CountContainers(child);
            }
        }

        return count;
    }

    /// <summary>
    /// Dispatches one container. Structural groups recurse with unchanged gates; selector groups
    /// extend the gate list; leaf effect containers emit rules; anything else drops.
    /// </summary>
    private static void Visit(
        JsonElement container,
        ProfileScope scope,
        IReadOnlyList<ConditionExpression> gates,
        bool enabled,
        List<ConditionalRule<ILedEffect>> rules)
    {
        // A container with no ContainerType is skipped entirely. No report entry is made and its
        // children are not visited.
        var containerType = GetString(container, "ContainerType") ?? string.Empty;
        if (containerType.Length == 0)
        {
            return;
        }

        // Enabled state is ANDed downward, so a disabled ancestor makes every descendant rule
        // disabled. Such rules are still emitted, with IsEnabled false.
        var containerEnabled = enabled && GetBool(container, "IsEnabled", defaultValue: true);

        // Structural groups only pass through: children see the same gates and enabled state.
        if (string.Equals(containerType, StructuralGroup, StringComparison.OrdinalIgnoreCase)
            || string.Equals(containerType, RawStructuralGroup, StringComparison.OrdinalIgnoreCase))
        {
            scope.Map(containerType, "Traversal");
            Descend(container, scope, gates, containerEnabled, rules);
            return;
        }

        if (TransformGroups.Contains(containerType, StringComparer.OrdinalIgnoreCase))
        {
            scope.Map(containerType, "Descended");
            ReportTransformParameters(container, containerType, scope);
            Descend(container, scope, gates, containerEnabled, rules);
            return;
        }

        // Any other "Groups." type, plus the two named container types, is treated as a selector.
        // When ExtendGates drops the selector, the children are still visited with the unchanged
        // gate list, so their rules apply without that selector's condition.
        if (containerType.StartsWith("Groups.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(containerType, "CustomConditionalGroupContainer", StringComparison.OrdinalIgnoreCase)
            || string.Equals(containerType, "CurrentGameGroupContainer", StringComparison.OrdinalIgnoreCase))
        {
            Descend(container, scope, ExtendGates(container, containerType, scope, gates), containerEnabled, rules);
            return;
        }

        // Everything not matched above is treated as an effect container.
        EmitLeaf(container, containerType, scope, gates, containerEnabled, rules);
    }

    /// <summary>
    /// Visits children in document order with the same gate list. This makes the rule order a
    /// depth-first, pre-order walk of the leaves.
    /// </summary>
    private static void Descend(
        JsonElement container,
        ProfileScope scope,
        IReadOnlyList<ConditionExpression> gates,
        bool enabled,
        List<ConditionalRule<ILedEffect>> rules)
    {
        if (!TryGetArray(container, "LedContainers", out var children))
        {
            return;
        }

        foreach (var child in children.EnumerateArray())
        {
            Visit(child, scope, gates, enabled, rules);
        }
    }

    /// <summary>
    /// Appends the selector group's gate to the containment chain. A group whose selector has no
    /// simOS condition equivalent contributes nothing and is reported as dropped.
    /// </summary>
    private static IReadOnlyList<ConditionExpression> ExtendGates(
        JsonElement container,
        string containerType,
        ProfileScope scope,
        IReadOnlyList<ConditionExpression> gates)
    {
        // The switch matches exact spellings, while Visit's tests ignore case. A selector whose
        // type differs only in casing therefore reaches the default case and drops.
        switch (containerType)
        {
            case "Groups.GameCarSpeedLimiterGroup":
                scope.Map(containerType, "Telemetry.PitLimiterActive");
                // The collection expression builds a new list, so the parent's list seen by
                // sibling containers is not changed.
                return [.. gates, PitLimiterActive()];

            case "Groups.GameCarModelGroup":
            {
                // The car model is read directly from the container first, then from a nested
                // "CarChoice" object. A numeric value comes back as its raw text.
                var carModel = GetString(container, "CarModel")
                               ?? (TryGetObject(container, "CarChoice", out var carChoice)
                                   ? GetString(carChoice, "CarModel")
                                   : null);
                if (string.IsNullOrWhiteSpace(carModel))
                {
                    scope.Drop(containerType, null, "The group names no car model, so it selects nothing to compare against.");
                    return gates;
                }

                scope.Map(containerType, carModel);
                return [.. gates,
                    new SimpleCondition
                    {
                        Property = "Telemetry.CarName",
                        Operator = ComparisonOp.Equals,
                        StringThreshold = carModel,
                    },
                ];
            }

            case "Groups.GameCarStatedGroup":
                // The Duration value is recorded with the drop for the report, but contributes no
                // gate.
                scope.Drop(containerType, GetString(container, "Duration"),
                    "The group stays active for a fixed duration after the car is started; simOS exposes no elapsed-since-started property.");
                return gates;

            case "CurrentGameGroupContainer":
            case "Groups.CurrentGameGroup":
                if (!TryParseCurrentGameGroup(container, out var currentGameGate, out var currentGameReason))
                {
                    scope.Drop(containerType, null, currentGameReason);
                    return gates;
                }

                scope.Map(containerType, "Telemetry.SimId");
                // A true result from TryParseCurrentGameGroup always sets the gate, so the
                // null-forgiving operator holds.
                return [.. gates, currentGameGate!];

            case "CustomConditionalGroupContainer":
            case "Groups.CustomConditionalGroup":
            {
                // A missing TriggerFormula object or Expression yields an empty string, which
                // TryParseFormula rejects with "The formula is empty."
                var formula = TryGetObject(container, "TriggerFormula", out var triggerFormula)
                    ? GetString(triggerFormula, "Expression") ?? string.Empty
                    : string.Empty;
                if (TryParseFormula(formula, out var parsed, out var reason))
                {
                    scope.Map(containerType, formula);
                    return [.. gates, parsed!];
                }

                // The drop is reported under the feature name "TriggerFormula", with the raw
                // formula text, rather than under the container type.
                scope.Drop("TriggerFormula", formula, reason);
                return gates;
            }

            default:
                scope.Drop(containerType, null, "The selector has no simOS condition equivalent.");
                return gates;
        }
    }

    /// <summary>
    /// Only two leaf kinds become rules: readable RPM segment lists and speed-limiter status with a
    /// parsable color. Every other case, including those two kinds when their data fails to parse,
    /// is reported as dropped.
    /// </summary>
    private static void EmitLeaf(
        JsonElement container,
        string containerType,
        ProfileScope scope,
        IReadOnlyList<ConditionExpression> gates,
        bool enabled,
        List<ConditionalRule<ILedEffect>> rules)
    {
        if (string.Equals(containerType, "RPMSegments", StringComparison.OrdinalIgnoreCase)
            && TryReadRpmSegments(container, out var rpmEffect))
        {
            // The RPM effect targets the Rpm role group with the gates collected so far, combined
            // by CombineGates.
            rules.Add(scope.CreateRule(container, containerType, gates, enabled, rpmEffect!, RuleTarget.ByRole(LedGroupRole.Rpm)));
            scope.Map(containerType, nameof(RpmBarEffect));
            return;
        }

        if (string.Equals(containerType, "Status.SpeedLimiter", StringComparison.OrdinalIgnoreCase)
            && TryParseColor(GetString(container, "Color") ?? string.Empty, out var color))
        {
            // The speed-limiter leaf appends its own pit-limiter gate. Inside a
            // GameCarSpeedLimiterGroup, the rule's AND therefore holds that condition twice.
            rules.Add(scope.CreateRule(
                container,
                containerType,
                [.. gates, PitLimiterActive()],
                enabled,
                new SolidColorEffect { Color = color },
                RuleTarget.ByRole(LedGroupRole.PitLimiter)));
            scope.Map(containerType, nameof(SolidColorEffect));
            return;
        }

        // Status.SpeedLimiter with a missing or bad color has no case in DescribeLeafDrop, so it
        // gets the generic reason.
        scope.Drop(containerType, GetString(container, "Description"), DescribeLeafDrop(containerType));
    }

    /// <summary>
    /// Matches exact spellings only. Any other container type gets the generic reason.
    /// </summary>
    private static string DescribeLeafDrop(string containerType)
    {
        return containerType switch
        {
            "ScriptedContent" => "The content is produced by a SimHub JavaScript formula and simOS has no script host.",
            "Animation" or "AnimationContainer" => "Frame-by-frame animation has no simOS effect equivalent.",
            "StaticColor" or "CustomGradient" or "DynamicColor" or "CustomStatus"
                => "The container paints an absolute LED span and simOS targets groups by role rather than by index.",
            "RPMSegments" => "The segment list could not be read as LED count, RPM threshold and color triples.",
            "Gear" or "GearContainer" => "Per-gear glyph output has no simOS effect equivalent.",
            _ => "The container has no simOS effect equivalent.",
        };
    }

    /// <summary>
    /// Only records the transform parameter as dropped. The gates and the children's effects are
    /// left as they are.
    /// </summary>
    private static void ReportTransformParameters(JsonElement container, string containerType, ProfileScope scope)
    {
        switch (containerType)
        {
            case "Groups.BrightnessGroup":
                scope.Drop("Brightness", GetString(container, "Brightness"), "Children are emitted at full intensity; simOS applies no per-rule brightness scale.");
                break;

            case "Groups.MirrorGroup":
                scope.Drop("TotalWidth", GetString(container, "TotalWidth"), "Children are emitted unmirrored; simOS resolves LED order from the map.");
                break;

            case "Groups.RemapGroup":
                scope.Drop("Positions", null, "Children are emitted without repositioning; simOS resolves LED order from the map.");
                break;
        }
    }

    /// <summary>
    /// Builds a new condition instance on each call, so no condition object is shared between gate
    /// lists.
    /// </summary>
    private static SimpleCondition PitLimiterActive()
    {
        return new SimpleCondition
        {
            Property = "Telemetry.PitLimiterActive",
            Operator = ComparisonOp.IsTrue,
        };
    }

    /// <summary>
    /// With no gates, an Always condition with an empty property is used. One gate is used as it
    /// is. Two or more become an AND over the list, in outer-to-inner order; for example, a
    /// car-model gate plus a speed-limiter leaf's own gate gives And(CarName == model,
    /// PitLimiterActive).
    /// </summary>
    private static ConditionExpression CombineGates(IReadOnlyList<ConditionExpression> gates)
    {
        return gates.Count switch
        {
            0 => new SimpleCondition { Property = string.Empty, Operator = ComparisonOp.Always },
            1 => gates[0],
            _ => new CompoundCondition { Logic = LogicOp.And, Conditions = gates },
        };
    }

    /// <summary>
    /// Parses a SimHub trigger formula into one condition. Null results carry the reason the
    /// containing condition dropped.
    /// </summary>
    private static bool TryParseFormula(string expression, out ConditionExpression? condition, out string reason)
    {
        condition = null;
        reason = string.Empty;
        var text = expression.Trim();
        if (text.Length == 0)
        {
            reason = "The formula is empty.";
            return false;
        }

        // Blank formulas stop above. Everything else goes to exactly one of the two parsers,
        // chosen by IsJavaScript.
        return IsJavaScript(text) ? TryParseJavaScript(text, out condition, out reason) : TryParseNCalc(text, out condition, out reason);
    }

    /// <summary>SimHub trigger formulas are either short NCalc-style expressions or ES5 JavaScript.</summary>
    private static bool IsJavaScript(string expression)
    {
        // The checks are case-sensitive substring tests, and "return " needs its trailing space.
        // Text containing none of the three goes to the NCalc parser.
        return expression.Contains("$prop", StringComparison.Ordinal)
               || expression.Contains("return ", StringComparison.Ordinal)
               || expression.Contains("const ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only two shapes: an array-includes membership test on one $prop value, or a single
    /// $prop equality with a quoted literal. Anything else fails with a reason.
    /// </summary>
    private static bool TryParseJavaScript(string expression, out ConditionExpression? condition, out string reason)
    {
        condition = null;
        // Runs of whitespace, including line breaks, collapse to single spaces so the regexes see
        // one line.
        var text = Whitespace().Replace(expression, " ").Trim();

        // This pattern is not anchored, so it may match anywhere in the text. For example, `const
        // g = ['A','B']; return g.includes($prop('CarModel'));` gives an OR of CarName == "A" and
        // CarName == "B".
        var inclusion = IncludesFormula().Match(text);
        if (inclusion.Success)
        {
            if (!TryMapProperty(inclusion.Groups[3].Value, out var mapped, out reason))
            {
                return false;
            }

            // Only quoted items are picked up. Unquoted list entries are ignored, so a list of
            // only unquoted items counts as empty.
            var members = QuotedValue().Matches(inclusion.Groups[2].Value)
                .Select(m => m.Groups[1].Value)
                .ToArray();
            if (members.Length == 0)
            {
                reason = "The membership list is empty.";
                return false;
            }

            var equality = members
                .Select(v => (ConditionExpression)new SimpleCondition
                {
                    Property = mapped,
                    Operator = ComparisonOp.Equals,
                    StringThreshold = MapStringThreshold(mapped, v),
                })
                .ToList();
            // A null threshold can only come from Telemetry.SimId with an unknown game name. One
            // unknown member fails the whole list.
            if (equality.Any(m => m is SimpleCondition { StringThreshold: null }))
            {
                reason = "The CurrentGame value has no simOS game equivalent.";
                return false;
            }

            condition = equality.Count == 1
                ? equality[0]
                : new CompoundCondition { Logic = LogicOp.Or, Conditions = equality };
            return true;
        }

        // The pattern is anchored and admits one return statement. "===" and "==" both give
        // Equals, while "!==" and "!=" give NotEquals through the leading-"!" test.
        var comparison = PropComparison().Match(text);
        if (comparison.Success)
        {
            if (!TryMapProperty(comparison.Groups[1].Value, out var mapped, out reason))
            {
                return false;
            }

            var negated = comparison.Groups[2].Value.StartsWith('!');
            var simple = new SimpleCondition
            {
                Property = mapped,
                Operator = negated ? ComparisonOp.NotEquals : ComparisonOp.Equals,
                StringThreshold = MapStringThreshold(mapped, comparison.Groups[3].Value),
            };
            if (simple.StringThreshold is null)
            {
                reason = "The CurrentGame value has no simOS game equivalent.";
                return false;
            }

            condition = simple;
            return true;
        }

        reason = "The JavaScript formula is not a single property comparison.";
        return false;
    }

    private static bool TryParseNCalc(string expression, out ConditionExpression? condition, out string reason)
    {
        condition = null;
        reason = string.Empty;
        // Outer parentheses are stripped after whitespace is collapsed, so "( (Rpms > 5000) )"
        // reduces to "Rpms > 5000" before any splitting.
        var text = StripOuterParentheses(Whitespace().Replace(expression, " ").Trim());

        // Only the form if(cond, 1, 0) is unwrapped to its condition. Other result values leave
        // the text unmatched here.
        var ifWrapper = IfWrapper().Match(text);
        if (ifWrapper.Success)
        {
            return TryParseNCalc(ifWrapper.Groups[1].Value, out condition, out reason);
        }

        // Top-level || is split before &&, so in "a || b && c" the outer node is Or over "a" and
        // "b && c". Changing the order of these two splits changes how every mixed formula is
        // grouped.
        var orParts = SplitTopLevel(text, "||");
        if (orParts.Count > 1)
        {
            return TryCombine(orParts, LogicOp.Or, out condition, out reason);
        }

        var andParts = SplitTopLevel(text, "&&");
        if (andParts.Count > 1)
        {
            return TryCombine(andParts, LogicOp.And, out condition, out reason);
        }

        // Negation is tested after both splits, so it binds to one part only. For example, "!Rpms
        // > 5000" becomes Not(Rpms > 5000).
        if (text.StartsWith('!'))
        {
            if (!TryParseNCalc(text[1..], out var inner, out reason))
            {
                return false;
            }

            condition = new NotCondition { Inner = inner! };
            return true;
        }

        // Every identifier directly followed by "(" is checked, including ones nested inside
        // arguments. Names not in the list, such as isnull, pass.
        foreach (Match call in FunctionCall().Matches(text))
        {
            if (UnsupportedFunctions.Contains(call.Groups[1].Value, StringComparer.OrdinalIgnoreCase))
            {
                reason = $"The formula uses the SimHub function '{call.Groups[1].Value}', which has no simOS condition equivalent.";
                return false;
            }
        }

        // The lazy left group stops at the first operator position. At that position ">=", "<=",
        // "!=", "<>" and "==" are tried before their one-character forms, so "Rpms >= 5000" splits
        // as "Rpms", ">=", "5000".
        var comparison = Comparison().Match(text);
        if (comparison.Success)
        {
            return TryBuildComparison(
                comparison.Groups[1].Value,
                comparison.Groups[2].Value,
                comparison.Groups[3].Value,
                out condition,
                out reason);
        }

        // A lone property name, with or without brackets, becomes an IsTrue test. For example,
        // "[PitLimiterOn]" becomes Telemetry.PitLimiterActive IsTrue.
        var bare = BareProperty().Match(text);
        if (bare.Success)
        {
            if (!TryMapProperty(bare.Groups[1].Value, out var mapped, out reason))
            {
                return false;
            }

            condition = new SimpleCondition { Property = mapped, Operator = ComparisonOp.IsTrue };
            return true;
        }

        reason = "The formula is not a single property comparison.";
        return false;
    }

    /// <summary>
    /// Parses each part recursively and keeps them in order. The first part that fails fails the
    /// whole combination, and its reason is passed up. Nested compounds are kept as they are, not
    /// flattened.
    /// </summary>
    private static bool TryCombine(List<string> parts, LogicOp logic, out ConditionExpression? condition, out string reason)
    {
        condition = null;
        var members = new List<ConditionExpression>();
        foreach (var part in parts)
        {
            if (!TryParseNCalc(part, out var member, out reason))
            {
                return false;
            }

            members.Add(member!);
        }

        reason = string.Empty;
        condition = new CompoundCondition { Logic = logic, Conditions = members };
        return true;
    }

    private static bool TryBuildComparison(
        string leftText,
        string op,
        string rightText,
        out ConditionExpression? condition,
        out string reason)
    {
        condition = null;
        // The left side is reduced through isnull and bracket removal. For example,
        // "isnull([Rpms], 0)" becomes "[Rpms]" and then "Rpms".
        var left = UnwrapIsNull(leftText.Trim()).Trim().Trim('[', ']').Trim();
        var right = rightText.Trim();

        // GameRunning is handled before the property map, which does not contain it. The operator
        // is not consulted here: "= 1" gives Telemetry.IsNull IsFalse and "= 0" gives IsTrue. A
        // non-numeric right side falls through and then fails in TryMapProperty.
        if (string.Equals(left, "DataCorePlugin.GameRunning", StringComparison.OrdinalIgnoreCase)
            && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var gameRunning))
        {
            reason = string.Empty;
            condition = new SimpleCondition
            {
                Property = "Telemetry.IsNull",
                Operator = gameRunning > 0 ? ComparisonOp.IsFalse : ComparisonOp.IsTrue,
            };
            return true;
        }

        if (!TryMapProperty(left, out var mapped, out reason))
        {
            return false;
        }

        // Matching single or double quotes around the value are removed. Mismatched or unquoted
        // text is kept as it is.
        var value = right.Length >= 2 && (right[0] == '\'' || right[0] == '"') && right[^1] == right[0]
            ? right[1..^1]
            : right;

        // For a numeric property, gearValue holds the parsed threshold for any property, not only
        // Gear. "Gear = 'N'" gives 0 through GearValues, and "Rpms > 7000.5" parses with the
        // invariant culture.
        if (!StringProperties.Contains(mapped, StringComparer.Ordinal))
        {
            if (!(mapped == "Telemetry.Gear" && GearValues.TryGetValue(value, out var gearValue))
                && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out gearValue))
            {
                reason = $"The comparison value '{value}' is not numeric and '{mapped}' is a numeric property.";
                return false;
            }

            // The operator is checked after the value, so a non-numeric value reports that reason
            // even when the operator is also unknown.
            if (!TryMapOperator(op, out var numericOp, out reason))
            {
                return false;
            }

            condition = new SimpleCondition { Property = mapped, Operator = numericOp, NumericThreshold = gearValue };
            return true;
        }

        // Ordering operators are rejected for text properties. Any failure here replaces
        // TryMapOperator's reason with the text-specific message.
        if (!TryMapOperator(op, out var stringOp, out reason) || (stringOp is not (ComparisonOp.Equals or ComparisonOp.NotEquals)))
        {
            reason = $"The operator '{op}' has no simOS equivalent for the text property '{mapped}'.";
            return false;
        }

        // A CarName value passes through unchanged. Only a SimId value is translated, and it
        // becomes null when the game is unknown.
        var threshold = MapStringThreshold(mapped, value);
        if (threshold is null)
        {
            reason = "The CurrentGame value has no simOS game equivalent.";
            return false;
        }

        condition = new SimpleCondition { Property = mapped, Operator = stringOp, StringThreshold = threshold };
        return true;
    }

    /// <summary>
    /// Reads GameRestriction.SupportedGames. Non-string entries and unknown game names are skipped
    /// without a report. For example, ["IRacing", "Other", "LMU"] gives an OR of SimId == "IRacing"
    /// and SimId == "lmu"; a single known game gives a plain Equals.
    /// </summary>
    private static bool TryParseCurrentGameGroup(JsonElement container, out ConditionExpression? condition, out string reason)
    {
        condition = null;
        reason = string.Empty;
        if (!TryGetObject(container, "GameRestriction", out var restriction)
            || !TryGetArray(restriction, "SupportedGames", out var supported))
        {
            reason = "The group has no supported-game list.";
            return false;
        }

        var checks = new List<ConditionExpression>();
        foreach (var entry in supported.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.String && SimHubGameIds.TryGetValue(entry.GetString()!, out var simId))
            {
                checks.Add(new SimpleCondition { Property = "Telemetry.SimId", Operator = ComparisonOp.Equals, StringThreshold = simId });
            }
        }

        if (checks.Count == 0)
        {
            reason = "The supported-game list has no simOS game equivalent.";
            return false;
        }

        condition = checks.Count == 1 ? checks[0] : new CompoundCondition { Logic = LogicOp.Or, Conditions = checks };
        return true;
    }

    private static string? MapStringThreshold(string property, string value)
    {
        // The property comparison is exact and case-sensitive, and only "Telemetry.SimId" is
        // translated.
        return property == "Telemetry.SimId" ? SimHubGameIds.GetValueOrDefault(value) : value;
    }

    /// <summary>
    /// Reduces <c>isnull(X, default)</c> to <c>X</c>.
    /// </summary>
    private static string UnwrapIsNull(string text)
    {
        // The first argument is matched lazily and the default may not contain a comma. Text that
        // does not match is returned unchanged.
        var match = IsNullCall().Match(text);
        return match.Success ? match.Groups[1].Value.Trim() : text;
    }

    /// <summary>
    /// Both "=" and "==" map to Equals, and both "!=" and "&lt;&gt;" map to NotEquals. On failure
    /// the result is Never and a reason is set.
    /// </summary>
    private static bool TryMapOperator(string op, out ComparisonOp result, out string reason)
    {
        reason = string.Empty;
        switch (op)
        {
            case "==" or "=":
                result = ComparisonOp.Equals;
                return true;
            case "!=" or "<>":
                result = ComparisonOp.NotEquals;
                return true;
            case ">":
                result = ComparisonOp.GreaterThan;
                return true;
            case "<":
                result = ComparisonOp.LessThan;
                return true;
            case ">=":
                result = ComparisonOp.GreaterOrEqual;
                return true;
            case "<=":
                result = ComparisonOp.LessOrEqual;
                return true;
            default:
                result = ComparisonOp.Never;
                reason = $"The operator '{op}' has no simOS equivalent.";
                return false;
        }
    }

    private static bool TryMapProperty(string property, out string mapped, out string reason)
    {
        // Surrounding brackets and spaces are removed before the case-insensitive lookup, and the
        // reason quotes the cleaned key.
        var key = property.Trim().Trim('[', ']').Trim();
        if (TelemetryProperties.TryGetValue(key, out var value))
        {
            mapped = value;
            reason = string.Empty;
            return true;
        }

        mapped = string.Empty;
        reason = $"SimHub property '{key}' has no simOS property equivalent.";
        return false;
    }

    /// <summary>
    /// Removes parentheses repeatedly, but only while the first one closes at the last character.
    /// For example, "((a))" becomes "a", while "(a) &amp;&amp; (b)" is left alone because its first
    /// parenthesis closes at index 2. Quote characters are not taken into account here.
    /// </summary>
    private static string StripOuterParentheses(string text)
    {
        var result = text.Trim();
        while (result.Length > 1 && result[0] == '(' && result[^1] == ')')
        {
            // Only strip when the opening parenthesis closes at the end.
            var depth = 0;
            var spans = true;
            for (var i = 0; i < result.Length; i++)
            {
                if (result[i] == '(')
                {
                    depth++;
                }
                else if (result[i] == ')')
                {
                    depth--;
                    if (depth == 0 && i < result.Length - 1)
                    {
                        spans = false;
                        break;
                    }
                }
            }

            if (!spans)
            {
                break;
            }

            result = result[1..^1].Trim();
        }

        return result;
    }

    /// <summary>Splits on a text separator that occurs outside quotes and parentheses.</summary>
    private static List<string> SplitTopLevel(string text, string separator)
    {
        // Both parentheses and square brackets raise the depth, and quoted spans are skipped, so a
        // separator inside "[...]", "(...)" or a string literal does not split. For example, "(a
        // || b) && c" splits on "&&" into two parts but not on "||".
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        char quote = '\0';
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            switch (c)
            {
                case '\'' or '"':
                    quote = c;
                    continue;
                case '(' or '[':
                    depth++;
                    continue;
                case ')' or ']':
                    depth--;
                    continue;
            }

            if (depth == 0 && i + separator.Length <= text.Length
                && text.AsSpan(i, separator.Length).SequenceEqual(separator.AsSpan()))
            {
                parts.Add(text[start..i]);
                // Moves past the rest of the separator. The loop's own increment then lands just
                // after it, where the next part starts.
                i += separator.Length - 1;
                start = i + 1;
            }
        }

        parts.Add(text[start..]);
        // Parts are trimmed and empty ones removed. A dangling separator such as "a ||" leaves one
        // part, so the caller does not treat the text as split.
        return parts.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
    }

    /// <summary>
    /// Reads an RPM container's <c>Segments</c> as LED count, RPM threshold and colour triples and
    /// builds a stepped-discrete effect that uses the same threshold row, led by the highest
    /// threshold, for each of ten gears. Returns false when the list is unusable.
    /// </summary>
    private static bool TryReadRpmSegments(JsonElement container, out RpmBarEffect? effect)
    {
        // Each segment expands to one threshold and color per LED, and any bad segment fails the
        // whole list. For example, ["2;5000;Green", "1;7000;#FF0000"] gives thresholds [5000,
        // 5000, 7000], colors [Green, Green, Red] and the row [7000, 5000, 5000, 7000].
        effect = null;
        if (!TryGetArray(container, "Segments", out var segments))
        {
            return false;
        }

        var counts = new List<int>();
        var colors = new List<RgbColor>();
        foreach (var segment in segments.EnumerateArray())
        {
            if (segment.ValueKind != JsonValueKind.String
                || !TryParseSegment(segment.GetString(), out var ledCount, out var threshold, out var color))
            {
                return false;
            }

            for (var i = 0; i < ledCount; i++)
            {
                counts.Add(threshold);
                colors.Add(color);
            }
        }

        if (counts.Count == 0)
        {
            return false;
        }

        var redlineRpm = counts.Max();

        // The row's first entry is the highest threshold, followed by one threshold per LED in
        // segment order.
        int[] row = [redlineRpm, .. counts];

        effect = new RpmBarEffect
        {
            Mode = RpmBarMode.Manual,
            GearThresholds = Enumerable.Range(0, 10).Select(_ => (IReadOnlyList<int>)row).ToArray(),
            PerLedColors = colors,
            RedlineColor = colors[^1],
        };
        return true;
    }

    /// <summary>
    /// Reads "count;threshold;color", ignoring any further parts. The LED count must be positive,
    /// but the threshold may be any integer, including zero or negative.
    /// </summary>
    private static bool TryParseSegment(string? value, out int ledCount, out int threshold, out RgbColor color)
    {
        ledCount = 0;
        threshold = 0;
        color = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // TrimEntries lets "2 ; 5000 ; Green" parse the same as "2;5000;Green".
        var parts = value.Split(';', StringSplitOptions.TrimEntries);
        return parts.Length >= 3
               && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out ledCount)
               && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out threshold)
               && ledCount > 0
               && TryParseColor(parts[2], out color);
    }

    /// <summary>
    /// Accepts exactly "#RRGGBB" in hex, for example "#ff8800" as (255, 136, 0), or one of the
    /// listed names in any case. The hex path does not trim, so " #ff8800" falls through to the
    /// name switch and fails.
    /// </summary>
    private static bool TryParseColor(string value, out RgbColor color)
    {
        color = default;
        if (value.StartsWith('#') && value.Length == 7
            && byte.TryParse(value.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)
            && byte.TryParse(value.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)
            && byte.TryParse(value.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            color = new RgbColor(r, g, b);
            return true;
        }

        switch (value.Trim().ToUpperInvariant())
        {
            case "BLACK": color = new RgbColor(0, 0, 0); return true;
            case "BLUE": color = new RgbColor(0, 0, 255); return true;
            case "CYAN": color = new RgbColor(0, 255, 255); return true;
            case "GREEN": color = new RgbColor(0, 128, 0); return true;
            case "LIME": color = new RgbColor(0, 255, 0); return true;
            case "ORANGE": color = new RgbColor(255, 165, 0); return true;
            case "PURPLE": color = new RgbColor(128, 0, 128); return true;
            case "RED": color = new RgbColor(255, 0, 0); return true;
            case "WHITE": color = new RgbColor(255, 255, 255); return true;
            case "YELLOW": color = new RgbColor(255, 255, 0); return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Throws a JsonException when the property is missing or is not an object. Read relies on this
    /// to reject documents without "Settings".
    /// </summary>
    private static JsonElement GetRequiredObject(JsonElement parent, string propertyName)
    {
        return TryGetObject(parent, propertyName, out var value)
            ? value
            : throw new JsonException($"Expected object property '{propertyName}'.");
    }

    private static bool TryGetObject(JsonElement parent, string propertyName, out JsonElement value)
    {
        return parent.TryGetProperty(propertyName, out value) && value.ValueKind == JsonValueKind.Object;
    }

    private static bool TryGetArray(JsonElement parent, string propertyName, out JsonElement value)
    {
        return parent.TryGetProperty(propertyName, out value) && value.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, for example a Brightness of 80 as "80". Other
    /// value kinds, including null, give null.
    /// </summary>
    private static string? GetString(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Only JSON true or false is read. A string such as "false" falls back to the default, which
    /// leaves the container enabled when Visit passes true.
    /// </summary>
    private static bool GetBool(JsonElement parent, string propertyName, bool defaultValue)
    {
        return parent.TryGetProperty(propertyName, out var value)
               && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : defaultValue;
    }

    private static Guid? TryGetGuid(JsonElement parent, string propertyName)
    {
        // A missing property gives null, which Guid.TryParse rejects, so the result is also null.
        return Guid.TryParse(GetString(parent, propertyName), out var value) ? value : null;
    }

    /// <summary>
    /// Per-read collector for the import report.
    /// </summary>
    private sealed class ImportReport
    {
        /// <summary>
        /// One instance gathers entries from every profile in a Read call, in the order the walk
        /// reaches them. Read passes the three lists to the result.
        /// </summary>
        public List<SimHubShdeviceMappedFeature> Mapped { get; } = [];

        public List<SimHubShdeviceDroppedFeature> Dropped { get; } = [];

        public List<SimHubShdeviceProfileSummary> Summaries { get; } = [];
    }

    /// <summary>
    /// One profile's expansion context for mapped and dropped feature reporting.
    /// </summary>
    private sealed class ProfileScope(
        string profileName,
        string surface,
        int profileIndex,
        ImportReport report)
    {
        /// <summary>
        /// Counts the rules created in this profile, giving ids such as "simhub-leds-0-2" for the
        /// third rule of the first leds profile.
        /// </summary>
        private int _ruleIndex;

        public void Map(string feature, string value) => report.Mapped.Add(new(profileName, surface, feature, value));

        public void Drop(string feature, string? value, string reason) => report.Dropped.Add(new(profileName, surface, feature, value, reason));

        public ConditionalRule<ILedEffect> CreateRule(
            JsonElement container,
            string containerType,
            IReadOnlyList<ConditionExpression> gates,
            bool enabled,
            ILedEffect effect,
            RuleTarget target)
        {
            return new ConditionalRule<ILedEffect>
            {
                Id = $"simhub-{surface}-{profileIndex}-{_ruleIndex++}",
                Name = GetString(container, "Description") is { Length: > 0 } description ? description : containerType,
                When = CombineGates(gates),
                Then = effect,
                Target = target,
                Source = RuleSource.User,
                IsEnabled = enabled,
            };
        }
    }

    /// <summary>
    /// Matches any run of whitespace. Both parsers replace such runs with a single space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// Groups: left side (lazy), operator and right side. Two-character operators come first in the
    /// alternation so that "&gt;=" is not read as "&gt;".
    /// </summary>
    [GeneratedRegex(@"^(.*?)\s*(>=|<=|!=|<>|==|=|>|<)\s*(.*)$")]
    private static partial Regex Comparison();

    /// <summary>
    /// Anchored to a single identifier that may contain dots, with optional brackets around it.
    /// </summary>
    [GeneratedRegex(@"^\[?([A-Za-z_][A-Za-z0-9_.]*)\]?$")]
    private static partial Regex BareProperty();

    /// <summary>
    /// Case-insensitive. It matches only when the whole text is an if call whose last two arguments
    /// are 1 and 0.
    /// </summary>
    [GeneratedRegex(@"^if\s*\((.+),\s*1\s*,\s*0\s*\)$", RegexOptions.IgnoreCase)]
    private static partial Regex IfWrapper();

    /// <summary>
    /// Captures any identifier directly followed by "(", with optional spaces between them.
    /// </summary>
    [GeneratedRegex(@"([A-Za-z_][A-Za-z0-9_]*)\s*\(")]
    private static partial Regex FunctionCall();

    /// <summary>
    /// Captures the first argument of an isnull call that spans the whole text.
    /// </summary>
    [GeneratedRegex(@"^isnull\s*\(\s*(.+?)\s*,\s*[^,]*\)$", RegexOptions.IgnoreCase)]
    private static partial Regex IsNullCall();

    /// <summary>
    /// Group 2 holds the array body and group 3 the $prop name. The backreference requires the
    /// returned variable to be the one declared by const.
    /// </summary>
    [GeneratedRegex(@"const\s+(\w+)\s*=\s*\[(.*?)\]\s*;\s*return\s+\1\s*\.\s*includes\s*\(\s*\$prop\s*\(\s*['""]([^'""]+)['""]\s*\)\s*\)\s*;?", RegexOptions.IgnoreCase)]
    private static partial Regex IncludesFormula();

    /// <summary>
    /// Group 1 is the property, group 2 the equality operator and group 3 the quoted literal, which
    /// may be empty.
    /// </summary>
    [GeneratedRegex(@"^return\s+\$prop\s*\(\s*['""]([^'""]+)['""]\s*\)\s*(===|==|!==|!=)\s*['""]([^'""]*)['""]\s*;?$", RegexOptions.IgnoreCase)]
    private static partial Regex PropComparison();

    /// <summary>
    /// Captures the text between a pair of quotes. Either quote kind may open or close the pair.
    /// </summary>
    [GeneratedRegex(@"['""]([^'""]*)['""]")]
    private static partial Regex QuotedValue();
}
