/*
 * Builds a simplified LED profile from the default profile and a small set of user toggles. It
 * first picks a palette: the selected one if it has colours, then the built-in named by
 * DefaultPaletteName, then the first non-empty built-in by ordinal name, then any non-empty
 * palette. Build then takes the base profile from the default builder and rewrites its rules. It
 * puts a full-map colourway gradient first, recolours the RPM bar from the palette, and swaps in
 * or drops the flags rule. It also keeps only the driving-alert rules the settings switch on.
 * ApplyColourway does only the colourway swap, on an existing profile.
 */
using System.Collections.Immutable;
using SimOs;
using SimOs.Core.Conditions;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Core.Led.Gradient;
using GradientStop = SimOs.Core.Led.Gradient.GradientStop;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Visualizer.Services;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;

namespace SimOs.Core.Led.Profiles.Defaults;

[ServiceRegistration(Lifetime.Singleton)]
public sealed class BasicLedProfileComposer
{
    /// <summary>
    /// Fixed rule id, so ApplyColourway can find and replace an earlier colourway rule instead of
    /// stacking a second one.
    /// </summary>
    public const string ColourwayRuleId = "basic-colourway";
    /// <summary>
    /// Preferred built-in palette name when no usable palette is selected; if no built-in has this
    /// name, the ordinally first non-empty built-in is used.
    /// </summary>
    public const string DefaultPaletteName = "Thermal Shift";

    private readonly IDefaultProfileBuilder _defaultProfileBuilder;
    private readonly IPaletteManager _paletteManager;
    /// <summary>
    /// Optional; when absent, ResolveRegionMap yields null and the colourway gradient gets no group
    /// anchors.
    /// </summary>
    private readonly RegionMapRegistry? _regionMaps;

    public BasicLedProfileComposer(
        IDefaultProfileBuilder defaultProfileBuilder,
        IPaletteManager paletteManager,
        RegionMapRegistry? regionMaps = null)
    {
        _defaultProfileBuilder = defaultProfileBuilder;
        _paletteManager = paletteManager;
        _regionMaps = regionMaps;
    }

    public LedProfile Build(
        string ledMapKey,
        LedMap map,
        BasicLedProfileSettings settings,
        WheelType? wheelType = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only throws when no palette anywhere has at least one colour, since ResolvePalette falls
        // through every source.
        var palette = ResolvePalette(settings.PaletteId)
            ?? throw new InvalidOperationException("No LED colourway palette is available.");
        var profile = _defaultProfileBuilder.Build(ledMapKey, map, wheelType);
        var enabledAlertIds = BuildEnabledAlertIds(settings);
        // The colourway rule is always the first rule in the list, ahead of every kept default
        // rule.
        var rules = new List<ConditionalRule<ILedEffect>>
        {
            BuildColourwayRule(palette, settings, map, ResolveRegionMap(wheelType)),
        };
        foreach (var rule in profile.Rules)
        {
            // The idle button rule is dropped here and in ApplyColourway.
            if (rule.Id == "default-buttons-idle")
                continue;
            // The RPM bar rule is kept but forced to Auto mode with a ramp sized to its own
            // target. If its effect is not an RpmBarEffect, it falls through to the checks below.
            if (rule.Id == "default-rpm-bar" && rule.Then is RpmBarEffect rpmBar)
            {
                rules.Add(rule with
                {
                    Then = rpmBar with
                    {
                        Mode = RpmBarMode.Auto,
                        AutoColorRamp = BuildRpmColorRamp(palette, map, rule.Target),
                    },
                });
                continue;
            }

            // The flags rule's original effect is replaced by a fixed colour map. With flags
            // disabled the rule is left out entirely rather than added disabled.
            if (rule.Id == "default-flags")
            {
                if (settings.FlagsEnabled)
                {
                    rules.Add(rule with
                    {
                        Then = new FlagColorMapEffect
                        {
                            FlagColors = BuildFlagColors(),
                        },
                    });
                }

                continue;
            }

            // Per-flag alert rules are skipped before the DrivingAlert branch, so no setting can
            // bring them back.
            if (rule.Id.StartsWith("driving-alert-flag-", StringComparison.Ordinal))
                continue;
            // A driving-alert rule is kept only if its id is in the enabled set, and it is then
            // forced on. With default settings, DrsEnabled is false, so both DRS rules are
            // omitted.
            if (rule.Source == RuleSource.DrivingAlert)
            {
                if (enabledAlertIds.Contains(rule.Id))
                    rules.Add(rule with { IsEnabled = true });
                continue;
            }

            rules.Add(rule);
        }

        // ActivePaletteId is set to the resolved palette even when UseSolidColor makes the
        // colourway a single colour.
        return profile with
        {
            ActivePaletteId = palette.Id,
            Rules = rules,
        };
    }

    public LedProfile? TryBuild(
        string ledMapKey,
        LedMap map,
        BasicLedProfileSettings settings,
        WheelType? wheelType = null)
    {
        // Returns null instead of letting Build throw when no palette is usable; the palette is
        // resolved again inside Build.
        return ResolvePalette(settings.PaletteId) == null
            ? null
            : Build(ledMapKey, map, settings, wheelType);
    }

    public static LedProfile ApplyColourway(
        LedProfile profile,
        LedPalette palette,
        LedMap map,
        DeviceRegionMap? regionMap)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(palette);
        // Removing any existing colourway rule before prepending keeps repeated calls from
        // duplicating it. Default settings are used, so the gradient always comes from the
        // palette, never a solid colour.
        var rules = profile.Rules
            .Where(rule => rule.Id != "default-buttons-idle" && rule.Id != ColourwayRuleId)
            .Prepend(BuildColourwayRule(palette, new BasicLedProfileSettings(), map, regionMap))
            .ToList();
        return profile with
        {
            ActivePaletteId = palette.Id,
            Rules = rules,
        };
    }

    private LedPalette? ResolvePalette(Guid? paletteId)
    {
        // An unknown id or a palette with no colours falls through to the built-in fallbacks.
        if (paletteId is { } id && _paletteManager.GetById(id) is { Colors.Length: > 0 } selected)
            return selected;

        // Ordinal name ordering makes the fallback choice deterministic when the default name is
        // missing.
        var builtIns = _paletteManager.ListByKind(PaletteKind.BuiltIn)
            .Where(palette => palette.Colors.Length > 0)
            .OrderBy(palette => palette.Name, StringComparer.Ordinal)
            .ToArray();
        return builtIns.FirstOrDefault(palette => palette.Name == DefaultPaletteName)
            ?? builtIns.FirstOrDefault()
            ?? _paletteManager.ListAll().FirstOrDefault(palette => palette.Colors.Length > 0);
    }

    private DeviceRegionMap? ResolveRegionMap(WheelType? wheelType)
    {
        // Null when no wheel type is given or no registry was injected.
        return wheelType is { } resolvedWheel
            ? _regionMaps?.GetMapForWheelType(resolvedWheel)
            : null;
    }

    private static ConditionalRule<ILedEffect> BuildColourwayRule(
        LedPalette palette,
        BasicLedProfileSettings settings,
        LedMap map,
        DeviceRegionMap? regionMap)
    {
        // An Always comparison with an empty property makes the rule apply unconditionally;
        // priority 0 places it at the lowest priority value.
        return new ConditionalRule<ILedEffect>
        {
            Id = ColourwayRuleId,
            Name = "Colourway",
            Source = RuleSource.SystemDefault,
            When = new SimpleCondition
            {
                Property = string.Empty,
                Operator = ComparisonOp.Always,
            },
            Then = new GradientEffect
            {
                Stops = settings.UseSolidColor
                    ? BuildSolidStops(settings.SolidColor)
                    : BuildGradientStops(palette),
                Direction = GradientDirection.LeftToRight,
                Distribution = GradientDistribution.PositionBased,
                GroupAnchors = BuildRegionAnchors(map, regionMap),
            },
            Target = BuildColourwayTarget(map),
            Priority = 0,
        };
    }

    /// <summary>
    /// A solid colourway becomes two identical opaque stops at 0 and 1, so the
    /// same color is applied across the whole gradient domain.
    /// </summary>
    private static IReadOnlyList<GradientStop> BuildSolidStops(RgbColor color)
    {
        var argb = new ArgbColor(255, color.R, color.G, color.B);
        return [new(0, argb), new(1, argb)];
    }

    /// <summary>
    /// Every named group of every cluster, with SLI wheels' protected groups
    /// excluded.
    /// </summary>
    private static RuleTarget BuildColourwayTarget(LedMap map)
    {
        var names = new List<string>();
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Groups is null)
                continue;
            foreach (var group in cluster.Groups)
            {
                // Unnamed groups cannot be written as "cluster.group" and are skipped.
                if (group.Name is null || SliProtectedGroups.IsProtected(cluster.Name, group.Role))
                    continue;
                names.Add($"{cluster.Name}.{group.Name}");
            }
        }
        return RuleTarget.Groups(names);
    }

    private static IReadOnlyDictionary<string, GradientGroupAnchor>? BuildRegionAnchors(
        LedMap map,
        DeviceRegionMap? regionMap)
    {
        // Groups with their own authored positions are never anchored.
        if (regionMap is null)
            return null;

        // Keys are matched case-insensitively, like the region group ids compared below.
        var anchors = new Dictionary<string, GradientGroupAnchor>(StringComparer.OrdinalIgnoreCase);
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Groups is null)
                continue;
            foreach (var group in cluster.Groups)
            {
                if (group.Name is null || group.HasPositions)
                    continue;

                var qualified = $"{cluster.Name}.{group.Name}";
                // Infinite starting bounds let the first matching region set them. If no region
                // matches, minX stays greater than maxX and the check at the end skips the group.
                var minX = double.PositiveInfinity;
                var minY = double.PositiveInfinity;
                var maxX = double.NegativeInfinity;
                var maxY = double.NegativeInfinity;
                foreach (var region in regionMap.Regions)
                {
                    // A region belongs to the group if its LedGroupId equals either the bare group
                    // name or the cluster-qualified name.
                    if (!string.Equals(region.LedGroupId, group.Name, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(region.LedGroupId, qualified, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    minX = Math.Min(minX, region.Bounds.X);
                    minY = Math.Min(minY, region.Bounds.Y);
                    maxX = Math.Max(maxX, region.Bounds.X + region.Bounds.Width);
                    maxY = Math.Max(maxY, region.Bounds.Y + region.Bounds.Height);
                }

                if (minX > maxX)
                    continue;
                // The anchor is the centre of the union of matching region bounds. Regions at X 10
                // width 20 and X 50 width 10 give minX 10, maxX 60, anchor X 35.
                anchors[qualified] = new GradientGroupAnchor
                {
                    X = (minX + maxX) / 2.0,
                    Y = (minY + maxY) / 2.0,
                };
            }
        }

        // An empty map is returned as null, the same as having no region map.
        return anchors.Count == 0 ? null : anchors;
    }

    private static IReadOnlyList<GradientStop> BuildGradientStops(LedPalette palette)
    {
        // A single colour would divide by zero in the spacing below, so it becomes two identical
        // stops, as with a solid colourway.
        if (palette.Colors.Length == 1)
        {
            var color = palette.Colors[0];
            var argb = new ArgbColor(255, color.R, color.G, color.B);
            return [new GradientStop(0, argb), new GradientStop(1, argb)];
        }

        var stops = new GradientStop[palette.Colors.Length];
        // Stops are evenly spaced over 0 to 1 with full alpha; three colours land at 0, 0.5 and 1.
        for (var index = 0; index < palette.Colors.Length; index++)
        {
            var color = palette.Colors[index];
            stops[index] = new GradientStop(
                index / (double)(palette.Colors.Length - 1),
                new ArgbColor(255, color.R, color.G, color.B));
        }

        return stops;
    }

    private static IReadOnlyList<RgbColor> BuildRpmColorRamp(
        LedPalette palette,
        LedMap map,
        RuleTarget target)
    {
        // Range ends are inclusive, so 0..9 counts as 10 LEDs. The longest resolved range sets the
        // ramp length; if the target resolves to nothing, the palette's colour count is used.
        var ledCount = TargetResolver.Resolve(map, target)
            .Select(range => range.End - range.Start + 1)
            .DefaultIfEmpty(palette.Colors.Length)
            .Max();
        var stops = BuildGradientStops(palette).ToImmutableArray();
        var ramp = new RgbColor[ledCount];
        for (var index = 0; index < ledCount; index++)
        {
            // A single LED samples position 1, the last colour. With five LEDs, index 2 samples
            // 0.5.
            var position = ledCount <= 1 ? 1 : (double)index / (ledCount - 1);
            var color = GradientEvaluator.Sample(stops, position);
            // Alpha from the sampled colour is dropped because the ramp holds RGB values only.
            ramp[index] = new RgbColor(color.R, color.G, color.B);
        }

        return ramp;
    }

    private static HashSet<string> BuildEnabledAlertIds(BasicLedProfileSettings settings)
    {
        // Ordinal comparison matches the ordinal id checks in Build.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // The spotter and DRS toggles each enable two rule ids.
        AddIf(settings.SpotterEnabled, ids, "driving-alert-spotter-left", "driving-alert-spotter-right");
        AddIf(settings.PitLimiterEnabled, ids, "driving-alert-pit-limiter");
        AddIf(settings.AbsEnabled, ids, "driving-alert-abs-active");
        AddIf(settings.TractionControlEnabled, ids, "driving-alert-traction-control-active");
        AddIf(settings.LowFuelEnabled, ids, "driving-alert-low-fuel");
        AddIf(settings.DrsEnabled, ids, "driving-alert-drs-available", "driving-alert-drs-active");
        return ids;
    }

    private static void AddIf(bool enabled, HashSet<string> target, params string[] ids)
    {
        if (enabled)
            target.UnionWith(ids);
    }

    private static IReadOnlyDictionary<string, RgbColor> BuildFlagColors()
    {
        // Fixed colours keyed by flag name with the default case-sensitive comparer. Checkered
        // shares White's value and Debris shares Yellow's.
        return new Dictionary<string, RgbColor>
        {
            ["Red"] = new(255, 0, 0),
            ["Black"] = new(0, 0, 0),
            ["Yellow"] = new(255, 255, 0),
            ["Orange"] = new(255, 140, 0),
            ["Blue"] = new(0, 100, 255),
            ["White"] = new(255, 255, 255),
            ["Checkered"] = new(255, 255, 255),
            ["Green"] = new(0, 255, 0),
            ["Debris"] = new(255, 255, 0),
        };
    }
}

/// <summary>
/// A default instance enables every alert except DRS, enables flags, and uses the palette rather
/// than a solid colour; ApplyColourway relies on these defaults.
/// </summary>
public sealed record BasicLedProfileSettings
{
    public bool UseSolidColor { get; init; }
    /// <summary>
    /// Read only when UseSolidColor is true.
    /// </summary>
    public RgbColor SolidColor { get; init; } = new(0, 160, 160);
    /// <summary>
    /// Null, an unknown id or an empty palette all lead to the built-in fallback in ResolvePalette.
    /// </summary>
    public Guid? PaletteId { get; init; }
    public bool SpotterEnabled { get; init; } = true;
    public bool PitLimiterEnabled { get; init; } = true;
    public bool AbsEnabled { get; init; } = true;
    public bool TractionControlEnabled { get; init; } = true;
    public bool LowFuelEnabled { get; init; } = true;
    public bool DrsEnabled { get; init; }
    public bool FlagsEnabled { get; init; } = true;
}
