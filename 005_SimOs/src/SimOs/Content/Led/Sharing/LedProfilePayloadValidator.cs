/*
 * Checks shared Led profile payloads in two independent ways. ScanRaw works on raw JSON text: it
 * parses with duplicate-property rejection, rejects non-finite numbers, then reports a
 * schemaVersion above 2 or the first unknown rule condition discriminator. IsWellFormed walks a
 * decoded LedProfile for nulls, undefined enum values and out-of-range sizes, recursing through
 * rules, conditions and effects. EnumerateEffects flattens each rule's effect tree depth-first.
 * The only shared state is the read-only KnownConditions set, built once by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Content.Led.Sharing
{
    /// <summary>
    /// Pure payload gates for Led sharing cards. No file, pack or editor singleton access.
    /// </summary>
    internal static class LedProfilePayloadValidator
    {
        /// <summary>
        /// With duplicates disallowed, a repeated property name makes Parse throw JsonException,
        /// which ScanRaw reports as Malformed.
        /// </summary>
        private static readonly JsonDocumentOptions StrictDocumentOptions = new()
        {
            AllowDuplicateProperties = false
        };

        /// <summary>
        /// Only string discriminators from the JsonDerivedType attributes are kept: `as string`
        /// turns integer discriminators into null, and OfType drops them. The comparison is
        /// ordinal, so "simple" does not match "Simple".
        /// </summary>
        private static readonly HashSet<string> KnownConditions = new(
            typeof(ConditionExpression)
                .GetCustomAttributes<System.Text.Json.Serialization.JsonDerivedTypeAttribute>()
                .Select(attribute => attribute.TypeDiscriminator as string)
                .OfType<string>(),
            StringComparer.Ordinal);

        /// <summary>
        /// These names are matched case-sensitively by TryGetProperty against the payload's own
        /// property names.
        /// </summary>
        private const string ConditionDiscriminator = "$condition";
        private const string RulesProperty = "rules";
        private const string WhenProperty = "when";
        private const string ConditionsProperty = "conditions";
        private const string InnerProperty = "inner";

        /// <summary>
        /// Tokenizes JSON with strict duplicate rejection, scans raw numbers for non-finite values,
        /// then reads schemaVersion/condition discriminators directly so detail strings are not lossy.
        /// </summary>
        public static LedPayloadIssue ScanRaw(string payloadJson, out string detail)
        {
            // detail stays null for Malformed and None results.
            detail = null;
            try
            {
                using var document = JsonDocument.Parse(payloadJson, StrictDocumentOptions);
                var root = document.RootElement;
                // Number finiteness is checked over the whole tree before any semantic lookup, so
                // a non-finite value anywhere reports Malformed first.
                if (!ScanElement(root))
                {
                    return LedPayloadIssue.Malformed;
                }

                // The unknown condition is found first, but a newer schema takes priority. For
                // example, schemaVersion 3 plus an unknown condition returns NewerSchema with
                // detail "3". A string "3" is not a Number, so it is ignored.
                var unknownCondition = FindUnknownRuleCondition(root);
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("schemaVersion", out var schemaVersionElement)
                    && schemaVersionElement.ValueKind == JsonValueKind.Number
                    && schemaVersionElement.TryGetDouble(out var schemaVersion)
                    && schemaVersion > 2d)
                {
                    // The raw text keeps the literal as written, such as "2.50", rather than a
                    // reformatted double.
                    detail = schemaVersionElement.GetRawText();
                    return LedPayloadIssue.NewerSchema;
                }

                detail = unknownCondition;
                return unknownCondition == null ? LedPayloadIssue.None : LedPayloadIssue.UnknownCondition;
            }
            catch (JsonException)
            {
                return LedPayloadIssue.Malformed;
            }
        }

        /// <summary>
        /// Returns nested effects in stable traversal order, including the root.
        /// </summary>
        public static IEnumerable<ILedEffect> EnumerateEffects(LedProfile profile)
        {
            // A null Rules list yields nothing, and rules that are null or have a null Then are
            // skipped. The order is rule list order, with each rule's effect tree in pre-order.
            return (profile.Rules ?? Array.Empty<ConditionalRule<ILedEffect>>())
                .Where(rule => rule?.Then != null)
                .SelectMany(rule => EnumerateEffects(rule.Then));
        }

        /// <summary>
        /// Semantic gate for a settings-ready value object, not just decoded shape.
        /// </summary>
        public static bool IsWellFormed(LedProfile profile)
        {
            // Sections may be null, because `?.` with `== true` lets null pass. A non-null list
            // fails on any null section or any section missing an Id or Name.
            if (string.IsNullOrWhiteSpace(profile.Name)
                || profile.WheelKey == null
                || profile.BaseState == null
                || profile.Rules == null
                || profile.RuleAuthoringStates == null
                || profile.BaseState.Values.Any(state => state == null)
                || profile.RuleAuthoringStates.Values.Any(state => state == null)
                || profile.Sections?.Any(section => section?.Id == null || section.Name == null) == true)
            {
                return false;
            }

            // A single bad rule fails the whole profile. A null rule fails through `rule?.Id ==
            // null`.
            foreach (var rule in profile.Rules)
            {
                if (rule?.Id == null
                    || rule.Name == null
                    || !IsWellFormed(rule.Target)
                    || !IsWellFormed(rule.When)
                    || !IsWellFormed(rule.Then))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Pre-order: the effect itself is yielded before the descendants of each flag
        /// presentation, in dictionary enumeration order. Presentations with a null Effect are
        /// skipped here, whereas IsWellFormed rejects them.
        /// </summary>
        internal static IEnumerable<ILedEffect> EnumerateEffects(ILedEffect effect)
        {
            yield return effect;
            if (effect is FlagColorMapEffect flagEffect && flagEffect.FlagPresentations != null)
            {
                foreach (var nested in flagEffect.FlagPresentations.Values)
                {
                    if (nested?.Effect == null)
                    {
                        continue;
                    }

                    foreach (var descendant in EnumerateEffects(nested.Effect))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        private static bool ScanElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Number:
                    // An out-of-range literal such as 1e400 either fails TryGetDouble or parses to
                    // infinity; both cases return false.
                    return element.TryGetDouble(out var number) && double.IsFinite(number);
                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                    {
                        if (!ScanElement(item))
                        {
                            return false;
                        }
                    }

                    return true;
                // Only property values are scanned. Strings, booleans and null fall to the default
                // case and pass.
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        if (!ScanElement(property.Value))
                        {
                            return false;
                        }
                    }

                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Only the top-level rules[*].when values are examined. Non-object rules and rules without
        /// a when are skipped, and the first unknown discriminator in array order is returned.
        /// </summary>
        private static string FindUnknownRuleCondition(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(RulesProperty, out var rules)
                || rules.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var rule in rules.EnumerateArray())
            {
                if (rule.ValueKind != JsonValueKind.Object
                    || !rule.TryGetProperty(WhenProperty, out var condition))
                {
                    continue;
                }

                var unknown = FindUnknownCondition(condition);
                if (unknown != null)
                {
                    return unknown;
                }
            }

            return null;
        }

        /// <summary>
        /// Discriminators are checked on the node before its children, so a compound with an
        /// unknown discriminator reports its own name. A missing or non-string discriminator
        /// passes.
        /// </summary>
        private static string FindUnknownCondition(JsonElement condition)
        {
            if (condition.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (condition.TryGetProperty(ConditionDiscriminator, out var discriminator)
                && discriminator.ValueKind == JsonValueKind.String
                && !KnownConditions.Contains(discriminator.GetString()))
            {
                return discriminator.GetString();
            }

            // The nested conditions array is searched before the inner property. The first unknown
            // found ends the search.
            if (condition.TryGetProperty(ConditionsProperty, out var nested)
                && nested.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in nested.EnumerateArray())
                {
                    var unknown = FindUnknownCondition(item);
                    if (unknown != null)
                    {
                        return unknown;
                    }
                }
            }

            // An inner that is not an object returns null at the top of the recursive call.
            return condition.TryGetProperty(InnerProperty, out var inner)
                ? FindUnknownCondition(inner)
                : null;
        }

        private static bool IsWellFormed(RuleTarget target)
        {
            // Every Ids entry must be non-null. Kind and any present Role must be defined enum
            // members, so a cast value such as (Kind)99 fails. Lights is optional, but each of its
            // values must be defined.
            if (target?.Ids == null
                || target.Ids.Any(id => id == null)
                || !Enum.IsDefined(target.Kind)
                || target.Role.HasValue && !Enum.IsDefined(target.Role.Value)
                || target.Lights != null
                    && !target.Lights.Values.All(Enum.IsDefined))
            {
                return false;
            }

            return true;
        }

        private static bool IsWellFormed(ConditionExpression condition)
        {
            // A null condition also matches the discard arm and fails. A compound whose Conditions
            // list is empty passes, because All over an empty sequence is true.
            return condition switch
            {
                SimpleCondition simple => simple.Property != null && Enum.IsDefined(simple.Operator),
                CompoundCondition compound => Enum.IsDefined(compound.Logic)
                    && compound.Conditions != null
                    && compound.Conditions.All(IsWellFormed),
                NotCondition not => IsWellFormed(not.Inner),
                _ => false
            };
        }

        private static bool IsWellFormed(ILedEffect effect)
        {
            switch (effect)
            {
                case null:
                    return false;
                case GradientEffect gradient:
                    return IsWellFormed(gradient);
                // FlagColors is required and presentations are optional. Each presentation must be
                // non-null, and its Effect is checked recursively, so a null nested Effect fails
                // here.
                case FlagColorMapEffect flag:
                    return flag.FlagColors != null
                        && (flag.FlagPresentations == null || flag.FlagPresentations.Values.All(presentation =>
                            presentation != null && IsWellFormed(presentation.Effect)));
                case PerGroupColorMapEffect perGroup:
                    return perGroup.ColorsByGroup != null;
                case PerLedColorsEffect perLed:
                    return perLed.Colors != null;
                // Rows must be 1 to 16, and Cols and NarrowCols 1 to 8. Every glyph, narrow ones
                // included, needs at least Rows entries; with Rows 7, a glyph of length 6 fails.
                // An optional Gradient must have initialized Stops.
                case MatrixGlyphEffect matrix:
                    var matrixFont = matrix.Font;
                    return matrixFont != null
                        && matrixFont.Id != null
                        && matrixFont.Name != null
                        && matrixFont.Glyphs != null
                        && matrix.SourceProperty != null
                        && matrix.Font.Rows is >= 1 and <= 16
                        && matrix.Font.Cols is >= 1 and <= 8
                        && matrix.Font.NarrowCols is >= 1 and <= 8
                        && matrix.Font.Glyphs.Values.All(glyph => glyph != null && glyph.Length >= matrix.Font.Rows)
                        && (matrix.Font.NarrowGlyphs == null
                            || matrix.Font.NarrowGlyphs.Values.All(glyph => glyph != null && glyph.Length >= matrix.Font.Rows))
                        && (matrix.Gradient == null || !matrix.Gradient.Stops.IsDefault);
                case PalettedEffect paletted:
                    return paletted.Options != null;
                // GearThresholds may be null but may not contain null rows. AutoColorRamp may be
                // null or non-empty; only an empty ramp fails, matching `{ Count: 0 }`.
                case RpmBarEffect rpm:
                    return (rpm.GearThresholds == null || rpm.GearThresholds.All(row => row != null))
                        && rpm.AutoColorRamp is not { Count: 0 };
                case SidebarCompositeEffect sidebar:
                    return sidebar.Overrides != null
                        && sidebar.GradientGroups != null
                        && sidebar.GradientGroups.All(group => group != null)
                        && (sidebar.Gradient == null || IsWellFormed(sidebar.Gradient));
                // Effect types not listed here pass with no field checks.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Stops is required, while GroupAnchors may be null. When GroupAnchors is present, every
        /// anchor must be non-null.
        /// </summary>
        private static bool IsWellFormed(GradientEffect gradient)
        {
            return gradient.Stops != null
                && (gradient.GroupAnchors == null || gradient.GroupAnchors.Values.All(anchor => anchor != null));
        }
    }
}
