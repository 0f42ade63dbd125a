using System.Collections.Immutable;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;
using SimOs.Shared.Devices;

namespace SimOs.Core.Led.Encoders;

/// <summary>
/// A physical encoder whose ledsStatus cluster drives its mode LEDs.
/// </summary>
public readonly record struct UltraLinkDrivenEncoder(
    int EncoderIndex,
    string GroupId,
    int LogicalStart,
    int LogicalEnd,
    int ModeCount,
    int CurrentMode)
{
    /// <summary>
    /// Inclusive range, so a group with LogicalStart 4 and LogicalEnd 9 holds 6 LEDs.
    /// </summary>
    public int LedCount => LogicalEnd - LogicalStart + 1;
}

public static class UltraLinkModeLeds
{
    /// <summary>
    /// Colour painted on the single LED matching the encoder's current mode; every other LED in the
    /// group is black.
    /// </summary>
    public static readonly RgbColor ActiveModeColor = new(0, 160, 255);

    private const string RuleName = "UltraLink mode";
    private const string RuleIdPrefix = "ultralink-encoder-";

    public static IReadOnlyList<UltraLinkDrivenEncoder> ResolveDrivenEncoders(
        LedMap map,
        UltralinkConfig config,
        UltralinkStatus? status,
        Wheel? wheel = null)
    {
        var ledState = status?.LedState;
        // No LED state, or the master switch off, means no encoder is driven and no mode rules are
        // built.
        if (ledState is null || !ledState.MasterEnabled)
            return [];

        var encoderGroups = EncoderGroups(map);
        var groupPositions = EncoderGroupPositions(wheel, encoderGroups.Count);
        var driven = new List<UltraLinkDrivenEncoder>(encoderGroups.Count);
        // Caps the usable encoders at the smallest of both slot counts, the reported encoders and
        // five, so a slot index can never run past any of these lists.
        var encoderCount = Math.Min(
            Math.Min((int)ledState.SlotCount, (int)status.SlotCount),
            Math.Min(status.Encoders.Count, 5));

        foreach (var slot in ledState.Slots)
        {
            var i = slot.PhysicalIndex;
            // Slots with an index outside the cap or without a matching mode-selection group are
            // skipped, not treated as errors.
            if (i < 0 || i >= encoderCount || i >= encoderGroups.Count)
                continue;

            var encoder = status.Encoders[i];
            if (!slot.IsEnabled
                || !slot.IsPhysicallyPresent
                || !encoder.IsEnabled
                || encoder.ModeCount == 0
                || slot.AppliedModes == 0)
                continue;

            // With a valid display order the knob is mapped to its display group; otherwise knob i
            // uses group i.
            var groupIndex = groupPositions?[i] ?? i;
            var group = encoderGroups[groupIndex].Group;
            // A group smaller than the mode count could not show every mode, so the encoder is
            // left undriven.
            if (group.GroupLedCount < slot.AppliedModes
                || group.GroupLedCount < encoder.ModeCount)
                continue;

            driven.Add(new UltraLinkDrivenEncoder(
                EncoderIndex: i,
                GroupId: encoderGroups[groupIndex].Id,
                LogicalStart: group.LogicalStart,
                LogicalEnd: group.LogicalEnd,
                ModeCount: encoder.ModeCount,
                CurrentMode: encoder.CurrentMode));
        }

        // Don't sort by EncoderIndex: the group wire order is the chain order of the
        // daisy-chained rings (SRAG056 6-1-4, SRAG058 3-4-5-1-2, per LEDLayoutsExample.md).
        // EncoderIndex is the physical knob index, not its wire position.
        return driven;
    }

    /// <summary>Color-map rules that paint the active mode LED(s) in their encoder groups.</summary>
    public static IReadOnlyList<ConditionalRule<ILedEffect>> BuildRules(
        IReadOnlyList<UltraLinkDrivenEncoder> drivenEncoders)
    {
        ArgumentNullException.ThrowIfNull(drivenEncoders);
        if (drivenEncoders.Count == 0)
            return [];

        var rules = new List<ConditionalRule<ILedEffect>>(drivenEncoders.Count);
        foreach (var encoder in drivenEncoders)
        {
            // "Off" LEDs are dark, not just dimmer: PerLedColorsEffect treats black as
            // "leave these untouched", which would let an effect on an enclosing group
            // (e.g. the whole device) leak through the group's off LEDs.
            var colors = new RgbColor[encoder.LedCount];
            // CurrentMode is one-based; a mode of 0 or one past ModeCount leaves the whole group
            // dark.
            var zeroBasedMode = encoder.CurrentMode - 1;
            if (zeroBasedMode >= 0 && zeroBasedMode < encoder.ModeCount && zeroBasedMode < colors.Length)
                colors[zeroBasedMode] = ActiveModeColor;

            rules.Add(new ConditionalRule<ILedEffect>
            {
                Id = RuleIdPrefix + (encoder.EncoderIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = RuleName,
                Source = RuleSource.UltraLink,
                When = new SimpleCondition { Property = "", Operator = ComparisonOp.Always },
                Then = new PerLedColorsEffect { Colors = colors },
                Target = RuleTarget.Group(encoder.GroupId),
                Priority = 0
            });
        }
        // One rule per driven encoder, in the same order as the input list.
        return rules;
    }

    /// <summary>
    /// Whether an Ultralink device's mode LEDs are driven by the runtime color map.
    /// The contract is a declared capability ("my LED segments follow the dial"),
    /// not a specific wheel model.
    /// </summary>
    public static bool DrivesModeLeds(Wheel? wheel) =>
        wheel?.SupportsSegmentedEncoderDial == true;

    /// <summary>
    /// The production rule list: <see cref="BuildRules(IReadOnlyList{UltraLinkDrivenEncoder})"/>
    /// gated on the device's capability — without the capability the color rules are omitted.
    /// </summary>
    public static IReadOnlyList<ConditionalRule<ILedEffect>> BuildRuntimeRules(
        IReadOnlyList<UltraLinkDrivenEncoder> drivenEncoders,
        Wheel? wheel) =>
        DrivesModeLeds(wheel) ? BuildRules(drivenEncoders) : [];

    /// <summary>
    /// Group ids of the driven encoders, in input order, for callers that need to know which groups
    /// the mode rules own.
    /// </summary>
    public static IReadOnlyList<string> DrivenGroupIds(
        IReadOnlyList<UltraLinkDrivenEncoder> drivenEncoders)
    {
        ArgumentNullException.ThrowIfNull(drivenEncoders);

        var mask = new string[drivenEncoders.Count];
        for (var i = 0; i < drivenEncoders.Count; i++)
            mask[i] = drivenEncoders[i].GroupId;
        return mask;
    }

    private static IReadOnlyList<int>? EncoderGroupPositions(Wheel? wheel, int groupCount)
    {
        // Any mismatch between the display order length and the group count falls back to identity
        // order.
        if (wheel is not { EncoderDisplayOrder.Count: var count } selectedWheel || count != groupCount)
            return null;

        var positions = new int[groupCount];
        var used = new bool[groupCount];
        for (var i = 0; i < groupCount; i++)
        {
            // Display numbers are one-based; display number 3 selects group index 2.
            var group = selectedWheel.EncoderDisplayNumber(i) - 1;
            // A display number outside range, or two knobs claiming one group, discards the whole
            // mapping rather than using part of it.
            if (group < 0 || group >= groupCount || used[group])
                return null;
            used[group] = true;
            positions[i] = group;
        }
        return positions;
    }

    /// <summary>
    /// Only mode-selection groups with both a cluster name and a group name are kept, in map order,
    /// as "cluster.group" ids.
    /// </summary>
    private static IReadOnlyList<(string Id, LedGroup Group)> EncoderGroups(LedMap map)
    {
        var groups = new List<(string Id, LedGroup Group)>();
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Groups is null || cluster.Name is null)
                continue;

            foreach (var group in cluster.Groups)
            {
                if (group.Role == LedGroupRole.Encoder && group.Name is not null)
                    groups.Add((cluster.Name + "." + group.Name, group));
            }
        }
        return groups;
    }
}
