/*
 * Applies a palette to an LED profile. It resolves the target to LED groups and gives each group a
 * full per-LED colour array computed from the palette. It skips protected groups when the target
 * is an SLI cluster. It returns a new profile whose base state and active palette id are updated.
 * Each call also starts an update of the palette's last-used time through the palette manager.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Palettes;

[ServiceRegistration(Lifetime.Singleton)]
public sealed class PaletteApplier
{
    private readonly IPaletteManager _paletteManager;

    public PaletteApplier(IPaletteManager paletteManager)
    {
        _paletteManager = paletteManager;
    }

    public LedProfile Apply(
        LedProfile profile,
        LedMap map,
        LedPalette palette,
        RuleTarget target,
        PaletteApplyOptions? options = null)
    {
        options ??= new PaletteApplyOptions();

        // A copy is taken, so the input profile's base state is not modified. Entries for groups
        // outside the target stay as they are.
        var newBaseState = new Dictionary<string, LedGroupState>(profile.BaseState);

        // Protection applies only to cluster targets where at least one target id is an SLI
        // cluster.
        bool isSli = target.Kind is RuleTargetKind.Cluster && target.Ids.Any(SliProtectedGroups.IsSliCluster);

        foreach (var (clusterName, groupName, startIndex, endIndex, _) in TargetResolver.ResolveGroups(map, target))
        {
            if (isSli && IsProtectedGroup(map, clusterName, groupName))
                continue;

            // The index range is inclusive, so start 3 and end 7 give 5 LEDs.
            var groupSize = endIndex - startIndex + 1;
            var key = $"{clusterName}.{groupName}";
            var colors = ComputeColors(palette, groupSize, options);

            newBaseState[key] = new LedGroupState
            {
                PerLedColors = colors,
                IsEnabled = true
            };
        }

        // The update task is not awaited, so Apply returns without waiting for the palette
        // manager.
        _ = _paletteManager.UpdateAsync(palette with { LastUsedAt = DateTime.UtcNow });

        return profile with
        {
            BaseState = newBaseState,
            ActivePaletteId = palette.Id
        };
    }

    /// <summary>
    /// The first group whose cluster and group names match exactly decides via its Role. A name
    /// with no match counts as unprotected.
    /// </summary>
    private static bool IsProtectedGroup(LedMap map, string clusterName, string groupName)
    {
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Name != clusterName || cluster.Groups == null) continue;
            foreach (var group in cluster.Groups)
            {
                if (group.Name != groupName) continue;
                return SliProtectedGroups.IsProtected(clusterName, group.Role);
            }
        }
        return false;
    }

/// <summary>
/// Fills one colour per LED using the first option that is set. MapByPosition wins over
/// CycleIfShorter, and otherwise the palette is copied from the start. Slots not written keep the
/// default RgbColor.
/// </summary>
private static RgbColor[] ComputeColors(LedPalette palette, int groupSize, PaletteApplyOptions options)
{
    var result = new RgbColor[groupSize];
    var paletteColors = palette.Colors;

    // An empty palette or a zero-size group yields an array of default colours of length
    // groupSize.
    if (paletteColors.Length == 0 || groupSize == 0) return result;

    if (options.MapByPosition)
    {
        for (var i = 0; i < groupSize; i++)
        {
            // Stretches the palette evenly across the group. With 3 colours and 5 LEDs, t is 0,
            // 0.5, 1, 1.5 and 2, which round away from zero to indices 0, 1, 1, 2 and 2.
            var t = groupSize == 1 ? 0 : i * (paletteColors.Length - 1) / (double)(groupSize - 1);
            var index = (int)Math.Round(t, MidpointRounding.AwayFromZero);
            result[i] = paletteColors[Math.Clamp(index, 0, paletteColors.Length - 1)];
        }
        return result;
    }

    if (options.CycleIfShorter)
    {
        // Repeats the palette. With 3 colours and 5 LEDs, the indices are 0, 1, 2, 0 and 1.
        for (var i = 0; i < groupSize; i++)
            result[i] = paletteColors[i % paletteColors.Length];
        return result;
    }

    // Without either option, a palette longer than the group is cut off, and a shorter one leaves
    // the remaining LEDs at the default colour.
    var writeCount = Math.Min(paletteColors.Length, groupSize);
    for (var i = 0; i < writeCount; i++)
        result[i] = paletteColors[i];

    return result;
}
}
