/*
 * Turns a component's conditional rules into one set of style overrides for the current telemetry.
 * Evaluate sorts the rules by priority, checks each one with IsMatch, which first checks field
 * availability and then calls ConditionEvaluator, and applies the matched rules in ascending
 * priority order through ApplyRule, so a later rule overwrites an earlier one that targets the
 * same property. For lists of up to 64 rules, the set of matches becomes a bitmask, and the folded
 * result is cached per sorted array and theme. Every cache is a ConditionalWeakTable, so entries
 * live only as long as their key objects, and results are keyed by object identity rather than
 * contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led.Gradient;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Evaluates a list of <see cref="ConditionalRule"/>s and produces a
/// <see cref="ComponentStyleOverrides"/> for all matched rules.
/// Delegates condition checking to the existing <see cref="ConditionEvaluator"/>.
/// </summary>
public static class ConditionalRuleEngine
{
    /// <summary>
    /// Used when the caller passes no theme; it also serves as the theme key for cached results in
    /// that case.
    /// </summary>
    private static readonly DashboardTheme FallbackTheme = DashboardTheme.Default;

    /// <summary>
    /// Sorts once per list instance, so a list changed after its first evaluation keeps its old
    /// sorted order.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<ConditionalRule>, ConditionalRule[]> SortedRules = new();
    /// <summary>
    /// Maps a sorted array, then a theme, then a matched-rule bitmask to the folded overrides; a
    /// theme is part of the key because '@' colour tokens resolve differently per theme.
    /// </summary>
    private static readonly ConditionalWeakTable<ConditionalRule[], ConditionalWeakTable<DashboardTheme, ConcurrentDictionary<ulong, ComponentStyleOverrides>>> MatchedResults = new();
    /// <summary>
    /// Holds one prebuilt condition per rule that has a fixed threshold, created on first use from
    /// that rule's values at the time.
    /// </summary>
    private static readonly ConditionalWeakTable<ConditionalRule, SimpleCondition> StaticConditions = new();
    /// <summary>
    /// Matches the 64 bits of the ulong mask, one bit per sorted rule.
    /// </summary>
    private const int MaxCachedRuleCount = 64;

    public static readonly IReadOnlyList<ComparisonOp> SupportedNumericOperators = ConditionalRuleVocabulary.SupportedNumericOperators;
    public static readonly IReadOnlyList<ComparisonOp> SupportedStringOperators = ConditionalRuleVocabulary.SupportedStringOperators;
    public static readonly IReadOnlyList<string> SupportedTargetStyleProperties = ConditionalRuleVocabulary.SupportedTargetStyleProperties;

    public static bool IsSupportedTargetStyleProperty(string targetStyleProperty)
        => ConditionalRuleVocabulary.IsSupportedTargetStyleProperty(targetStyleProperty);

    /// <summary>
    /// Returns null when there are no rules or none match. Example: priority 1 sets TextColor to
    /// red and priority 5 sets it to blue; if both match, blue wins because it is applied last.
    /// </summary>
    public static ComponentStyleOverrides? Evaluate(
        IReadOnlyList<ConditionalRule>? rules,
        PropertyBag bag,
        PropertyRegistry registry,
        TelemetryData? frame = null,
        DashboardTheme? theme = null)
    {
        if (rules is null || rules.Count <= 0)
            return null;

        // Evaluate rules in priority order (stable — insertion order preserved for
        // equal priorities since Enumerable.OrderBy is stable in .NET).
        var sorted = SortedRules.GetValue(
            rules,
            static list => list.OrderBy(static rule => rule.Priority).ToArray());
        var sourceTheme = theme ?? FallbackTheme;

        // A mask cannot represent more than 64 rules, so larger lists are folded directly on every
        // call without caching.
        if (sorted.Length > MaxCachedRuleCount)
        {
            ComponentStyleOverrides? uncached = null;
            foreach (var candidate in sorted)
            {
                if (IsMatch(candidate, bag, registry, frame))
                    uncached = ApplyRule(uncached, candidate, sourceTheme);
            }

            return uncached;
        }

        // Bit i is set when sorted[i] matches; for example, with three rules where the first and
        // third match, the mask is 0b101 = 5.
        ulong matchedRuleMask = 0;
        for (var index = 0; index < sorted.Length; index++)
        {
            if (IsMatch(sorted[index], bag, registry, frame))
                matchedRuleMask |= 1UL << index;
        }

        // No match gives null rather than empty overrides, the same as on the uncached path.
        if (matchedRuleMask == 0)
            return null;

        var themeCache = MatchedResults.GetValue(
                sorted,
                static _ => new ConditionalWeakTable<DashboardTheme, ConcurrentDictionary<ulong, ComponentStyleOverrides>>())
            .GetValue(sourceTheme, static _ => new ConcurrentDictionary<ulong, ComponentStyleOverrides>());
        if (themeCache.TryGetValue(matchedRuleMask, out var cached))
            return cached;

        ComponentStyleOverrides? result = null;
        for (var index = 0; index < sorted.Length; index++)
        {
            // Bit 63 becomes the sign bit of the long, but the AND test still isolates it
            // correctly.
            if (((long)matchedRuleMask & (1L << index)) != 0)
                result = ApplyRule(result, sorted[index], sourceTheme);
        }

        // The result is non-null here because at least one rule was applied; under a race,
        // GetOrAdd hands every caller the first stored instance.
        return themeCache.GetOrAdd(matchedRuleMask, result);
    }

    /// <summary>
    /// A rule matches only if the frame provides its property and, when it has one, its threshold
    /// property; only then is the condition itself evaluated.
    /// </summary>
    private static bool IsMatch(
        ConditionalRule rule,
        PropertyBag bag,
        PropertyRegistry registry,
        TelemetryData? frame)
    {
        if (!TelemetryFieldAvailability.IsProvided(frame, rule.Property))
            return false;

        if (!string.IsNullOrEmpty(rule.PropertyThreshold) &&
            !TelemetryFieldAvailability.IsProvided(frame, rule.PropertyThreshold))
        {
            return false;
        }

        return EvaluateCondition(rule, bag, registry);
    }

    // ── Condition evaluation ───────────────────────────────────────────────

    private static bool EvaluateCondition(ConditionalRule rule, PropertyBag bag, PropertyRegistry registry)
    {
        // Fixed thresholds reuse the cached condition, while property-based thresholds change with
        // live data, so those get a fresh condition on each call.
        if (string.IsNullOrEmpty(rule.PropertyThreshold))
            return ConditionEvaluator.Evaluate(StaticConditions.GetValue(rule, static r => CreateCondition(r, r.NumericThreshold)), bag, registry);

        var threshold = ResolveNumericThreshold(rule, bag, registry);
        return ConditionEvaluator.Evaluate(CreateCondition(rule, threshold), bag, registry);
    }

    private static SimpleCondition CreateCondition(ConditionalRule rule, double? numericThreshold) => new()
    {
        Property = rule.Property,
        Operator = rule.Operator,
        NumericThreshold = numericThreshold,
        NumericThresholdEnd = rule.NumericThresholdEnd,
        StringThreshold = rule.StringThreshold,
    };

    /// <summary>
    /// Reads the threshold property's numeric slot and scales it; for example, a slot value of 8000
    /// with a multiplier of 0.9 gives 7200. Yields null if the slot is unknown, the property is not
    /// numeric, or its presence flag reads 0 or less.
    /// </summary>
    private static double? ResolveNumericThreshold(
        ConditionalRule rule,
        PropertyBag bag,
        PropertyRegistry registry)
    {
        if (!string.IsNullOrEmpty(rule.PropertyThreshold))
        {
            var slot = registry.GetSlot(rule.PropertyThreshold);
            if (slot >= 0 && registry.GetMetadata(slot) is { IsNumeric: true } metadata)
            {
                // Unset source-backed thresholds should not collapse to 0.
                if (metadata.PresenceSlot < 0 || bag.GetNumeric(metadata.PresenceSlot) > 0)
                    return bag.GetNumeric(slot) * rule.ThresholdMultiplier;
            }

            return null;
        }

        return rule.NumericThreshold;
    }

    // ── Style application ──────────────────────────────────────────────────

    private static ComponentStyleOverrides ApplyRule(ComponentStyleOverrides? current, ConditionalRule rule, DashboardTheme theme)
    {
        // The overrides object is created as soon as a rule matches, so a matched rule whose value
        // fails to parse still yields non-null, empty overrides.
        current ??= new ComponentStyleOverrides();

        // Unknown target names, and IconPath or CustomLabel with a null value, fall through and
        // leave the overrides unchanged.
        return rule.TargetStyleProperty switch
        {
            "BackgroundColor" => ApplyColorRule(current, (c, v) => c with { BackgroundColor = v }, rule.TargetValue, theme),
            "ForegroundColor" => ApplyColorRule(current, (c, v) => c with { ForegroundColor = v }, rule.TargetValue, theme),
            "TextColor" => ApplyColorRule(current, (c, v) => c with { TextColor = v }, rule.TargetValue, theme),
            "AccentColor" => ApplyColorRule(current, (c, v) => c with { AccentColor = v }, rule.TargetValue, theme),
            "LabelColor" => ApplyColorRule(current, (c, v) => c with { LabelColor = v }, rule.TargetValue, theme),
            "BorderColor" => ApplyColorRule(current, (c, v) => c with { BorderColor = v }, rule.TargetValue, theme),
            "BarFillColor" => ApplyColorRule(current, (c, v) => c with { BarFillColor = v }, rule.TargetValue, theme),
            "BackgroundGradientStart" => ApplyColorRule(current, (c, v) => c with { BackgroundGradientStart = v }, rule.TargetValue, theme),
            "BackgroundGradientEnd" => ApplyColorRule(current, (c, v) => c with { BackgroundGradientEnd = v }, rule.TargetValue, theme),
            "BorderGradientStart" => ApplyColorRule(current, (c, v) => c with { BorderGradientStart = v }, rule.TargetValue, theme),
            "BorderGradientEnd" => ApplyColorRule(current, (c, v) => c with { BorderGradientEnd = v }, rule.TargetValue, theme),
            "HeaderBackgroundColor" => ApplyColorRule(current, (c, v) => c with { HeaderBackgroundColor = v }, rule.TargetValue, theme),
            "HeaderForegroundColor" => ApplyColorRule(current, (c, v) => c with { HeaderForegroundColor = v }, rule.TargetValue, theme),
            "BarBackgroundColor" => ApplyColorRule(current, (c, v) => c with { BarBackgroundColor = v }, rule.TargetValue, theme),
            "MarkerColor" => ApplyColorRule(current, (c, v) => c with { MarkerColor = v }, rule.TargetValue, theme),
            "ButtonBorderColor" => ApplyColorRule(current, (c, v) => c with { ButtonBorderColor = v }, rule.TargetValue, theme),
            "SliderThumbColor" => ApplyColorRule(current, (c, v) => c with { SliderThumbColor = v }, rule.TargetValue, theme),
            "FontSize" => ApplyNumberRule(current, (c, v) => c with { FontSize = v }, rule.TargetValue),
            "Opacity" => ApplyNumberRule(current, (c, v) => c with { Opacity = v }, rule.TargetValue),
            "FontWeight" => ApplyFontWeightRule(current, rule.TargetValue),
            "IsBold" => ApplyLegacyBoldRule(current, rule.TargetValue),
            "Visibility" => ApplyBoolRule(current, (c, v) => c with { IsVisible = v }, rule.TargetValue),
            "IconPath" when rule.TargetValue is not null => current with { IconPathOverride = rule.TargetValue },
            "CustomLabel" when rule.TargetValue is not null => current with { CustomLabel = rule.TargetValue },
            _ => current,
        };
    }

    private static ComponentStyleOverrides ApplyColorRule(
        ComponentStyleOverrides current,
        Func<ComponentStyleOverrides, ArgbColor?, ComponentStyleOverrides> apply,
        string? value,
        DashboardTheme theme)
    {
        // Values starting with '@' are theme tokens resolved against the theme; anything else,
        // null included, goes to hex parsing, and an unresolved or unparsed value leaves the
        // overrides unchanged.
        var parsed = value?.StartsWith('@') == true
            ? DashboardThemeColorTokens.Resolve(theme, value)
            : TryParseColor(value);
        if (parsed is null)
            return current;
        return apply(current, parsed);
    }

    private static ComponentStyleOverrides ApplyNumberRule(
        ComponentStyleOverrides current,
        Func<ComponentStyleOverrides, double?, ComponentStyleOverrides> apply,
        string? value)
    {
        var parsed = TryParseDouble(value);
        if (parsed is null)
            return current;
        return apply(current, parsed);
    }

    private static ComponentStyleOverrides ApplyBoolRule(
        ComponentStyleOverrides current,
        Func<ComponentStyleOverrides, bool?, ComponentStyleOverrides> apply,
        string? value)
    {
        var parsed = TryParseBool(value);
        if (parsed is null)
            return current;
        return apply(current, parsed);
    }

    private static ComponentStyleOverrides ApplyFontWeightRule(
        ComponentStyleOverrides current,
        string? value)
    {
        // Out-of-range weights are clamped, not rejected: "950" becomes 900, "50" becomes 100, and
        // a non-integer such as "bold" changes nothing.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var weight))
            return current;

        return current with { FontWeight = Math.Clamp(weight, 100, 900) };
    }

    private static ComponentStyleOverrides ApplyLegacyBoldRule(
        ComponentStyleOverrides current,
        string? value)
    {
        // The legacy flag maps true to 700 and false to 400; it writes the same FontWeight field,
        // so whichever of IsBold and FontWeight is applied last wins.
        var parsed = TryParseBool(value);
        return parsed is null
            ? current
            : current with { FontWeight = parsed.Value ? 700 : 400 };
    }

    // ── Value parsing ──────────────────────────────────────────────────────

    /// <summary>Parses a hex colour (#RRGGBB, #RRGGBBAA) to ArgbColor.</summary>
    private static ArgbColor? TryParseColor(string? value)
    {
        // Example: "#FF8000" gives r=255, g=128, b=0 and an opaque alpha of 255, while "#FF800080"
        // gives an alpha of 128. Strings shorter than 7 characters or without '#' give null, and
        // non-hex digits raise FormatException, which is caught and turned into null.
        if (string.IsNullOrEmpty(value)) return null;
        try
        {
            if (value.StartsWith('#') && value.Length >= 7)
            {
                byte r = byte.Parse(value.AsSpan(1, 2), NumberStyles.HexNumber);
                byte g = byte.Parse(value.AsSpan(3, 2), NumberStyles.HexNumber);
                byte b = byte.Parse(value.AsSpan(5, 2), NumberStyles.HexNumber);
                byte a = value.Length >= 9 ? byte.Parse(value.AsSpan(7, 2), NumberStyles.HexNumber) : (byte)255;
                return ArgbColor.FromArgb(a, r, g, b);
            }
        }
        catch (FormatException) { }
        return null;
    }

    private static double? TryParseDouble(string? value)
    {
        // Invariant culture makes "1.5" parse the same way under any system locale.
        return double.TryParse(value, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private static bool? TryParseBool(string? value)
    {
        // bool.TryParse accepts only "true" or "false", ignoring case; values such as "1" or "yes"
        // give null, so the rule changes nothing.
        return bool.TryParse(value, out var b) ? b : null;
    }
}
