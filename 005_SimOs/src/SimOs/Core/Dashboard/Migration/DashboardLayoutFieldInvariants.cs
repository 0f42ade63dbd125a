/*
 * Clamps numeric fields throughout a dashboard layout into fixed inclusive ranges and returns the
 * adjusted layout with a log of every change. Normalize walks the top-level grid, pods, screens,
 * popups, and the optional overlay and freeform component lists. Each helper takes a path string
 * and a shared log list, and recurses down to grids, rules, bands, triggers and nested components.
 * Records are rebuilt only along the path to a clamped value, and untouched lists come back as the
 * same instance. Callers detect change by comparing what a helper returns with what they passed
 * in, and every clamp appends an entry of the form "path old -> new".
 */
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Migration;

public static class DashboardLayoutFieldInvariants
{
    /// <summary>
    /// Inclusive clamp bounds. Each NormalizeX helper at the end of the class pairs one minimum
    /// with its maximum. Changing a bound changes which stored values get rewritten and logged.
    /// </summary>
    public const int PaddingMinimum = 0;
    public const int PaddingMaximum = 100;
    public const double OffsetMinimum = -4096d;
    public const double OffsetMaximum = 4096d;
    public const int AnimationDurationMsMinimum = 50;
    public const int AnimationDurationMsMaximum = 10_000;
    public const int AnimationRepeatCountMinimum = -1;
    public const int AnimationRepeatCountMaximum = 100;
    public const int RulePriorityMinimum = 0;
    public const int RulePriorityMaximum = 100;

    /// <summary>
    /// Entry point. Throws ArgumentNullException for a null layout. Otherwise it returns a result
    /// holding either the untouched layout or a copy, together with the list of change entries in
    /// traversal order.
    /// </summary>
    public static DashboardLayoutFieldInvariantResult Normalize(DashboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // One list is threaded through the whole traversal, so entries appear in the order
        // visited: grid, pods, screens, popups, overlays, freeform components.
        var normalizations = new List<string>();
        var grid = NormalizeGrid("Grid", layout.Grid, normalizations);
        var pods = NormalizePods("Pods", layout.Pods, normalizations);
        var screens = NormalizeScreens(layout.Screens, normalizations);
        var popups = NormalizePopups("Popups", layout.Popups, normalizations);
        // OverlayDefinitions and FreeformComponents may be null. A null list is kept as null
        // rather than replaced by an empty one.
        var overlays = layout.OverlayDefinitions is null
            ? null
            : NormalizeOverlays("OverlayDefinitions", layout.OverlayDefinitions, normalizations);
        var freeform = layout.FreeformComponents is null
            ? null
            : NormalizeComponents("FreeformComponents", layout.FreeformComponents, normalizations);

        // Every clamp adds an entry, so an empty list proves nothing was rebuilt. The caller then
        // gets back the exact layout instance it passed in.
        if (normalizations.Count == 0)
        {
            return new DashboardLayoutFieldInvariantResult(layout, normalizations);
        }

        // A record copy replaces all six collections together. The ones that did not change are
        // still the same instances, so reassigning them costs nothing.
        return new DashboardLayoutFieldInvariantResult(
            layout with
            {
                Grid = grid,
                Pods = pods,
                Screens = screens,
                Popups = popups,
                OverlayDefinitions = overlays,
                FreeformComponents = freeform,
            },
            normalizations);
    }

    /// <summary>
    /// Screens have an optional Grid, overlays and popups, but Layers are always walked. A screen
    /// is rebuilt only when one of its four parts comes back as a different value.
    /// </summary>
    private static IReadOnlyList<DashboardScreen> NormalizeScreens(
        IReadOnlyList<DashboardScreen> screens,
        List<string> normalizations)
    {
        // Copy-on-write: the list is copied only on the first changed screen. Screens before it
        // are carried over as the same references.
        List<DashboardScreen>? replacement = null;
        for (var screenIndex = 0; screenIndex < screens.Count; screenIndex++)
        {
            var screen = screens[screenIndex];
            // The path prefix feeds every log entry below this screen, for example
            // "Screens[1].Layers[0].Pods[2].Rules[0].Priority".
            var path = $"Screens[{screenIndex}]";
            var grid = screen.Grid is null
                ? null
                : NormalizeGrid($"{path}.Grid", screen.Grid, normalizations);
            var layers = NormalizeLayers(path, screen.Layers, normalizations);
            var overlays = screen.ScreenOverlays is null
                ? null
                : NormalizeOverlays($"{path}.ScreenOverlays", screen.ScreenOverlays, normalizations);
            var popups = screen.ScreenPopups is null
                ? null
                : NormalizePopups($"{path}.ScreenPopups", screen.ScreenPopups, normalizations);

            if (grid != screen.Grid
                || layers != screen.Layers
                || overlays != screen.ScreenOverlays
                || popups != screen.ScreenPopups)
            {
                // Example: with five screens where only index 3 changes, ToList copies all five
                // and only slot 3 is overwritten. Later changed screens reuse the same copy.
                replacement ??= screens.ToList();
                replacement[screenIndex] = screen with
                {
                    Grid = grid,
                    Layers = layers,
                    ScreenOverlays = overlays,
                    ScreenPopups = popups,
                };
            }
        }

        // Returning the input list when nothing changed lets NormalizeScreens' caller see the
        // reference as unchanged.
        return replacement ?? screens;
    }

    /// <summary>
    /// Only each layer's Pods are normalized, and a layer is rebuilt solely when its pod list
    /// instance differs.
    /// </summary>
    private static IReadOnlyList<ScreenLayer> NormalizeLayers(
        string path,
        IReadOnlyList<ScreenLayer> layers,
        List<string> normalizations)
    {
        List<ScreenLayer>? replacement = null;
        for (var layerIndex = 0; layerIndex < layers.Count; layerIndex++)
        {
            var layer = layers[layerIndex];
            // The path passed ends in ".Pods". NormalizePods appends the "[index]" itself.
            var pods = NormalizePods($"{path}.Layers[{layerIndex}].Pods", layer.Pods, normalizations);
            if (pods != layer.Pods)
            {
                replacement ??= layers.ToList();
                replacement[layerIndex] = layer with { Pods = pods };
            }
        }

        return replacement ?? layers;
    }

    /// <summary>
    /// Each pod's ComponentGrid, Rules, Bands, Triggers and Components are all optional and stay
    /// null when absent. A pod is rebuilt only if at least one of them changed.
    /// </summary>
    private static IReadOnlyList<PodPlacement> NormalizePods(
        string path,
        IReadOnlyList<PodPlacement> pods,
        List<string> normalizations)
    {
        List<PodPlacement>? replacement = null;
        for (var podIndex = 0; podIndex < pods.Count; podIndex++)
        {
            var pod = pods[podIndex];
            var podPath = $"{path}[{podIndex}]";
            var grid = pod.ComponentGrid is null
                ? null
                : NormalizeGrid($"{podPath}.ComponentGrid", pod.ComponentGrid, normalizations);
            var rules = pod.Rules is null
                ? null
                : NormalizeRules($"{podPath}.Rules", pod.Rules, normalizations);
            var bands = pod.Bands is null
                ? null
                : NormalizeBands($"{podPath}.Bands", pod.Bands, normalizations);
            var triggers = pod.Triggers is null
                ? null
                : NormalizeTriggers($"{podPath}.Triggers", pod.Triggers, normalizations);
            var components = pod.Components is null
                ? null
                : NormalizeComponents($"{podPath}.Components", pod.Components, normalizations);

            if (grid != pod.ComponentGrid
                || rules != pod.Rules
                || bands != pod.Bands
                || triggers != pod.Triggers
                || components != pod.Components)
            {
                // Same lazy copy as in the other list helpers. Unchanged pods keep their identity
                // in the new list.
                replacement ??= pods.ToList();
                replacement[podIndex] = pod with
                {
                    ComponentGrid = grid,
                    Rules = rules,
                    Bands = bands,
                    Triggers = triggers,
                    Components = components,
                };
            }
        }

        return replacement ?? pods;
    }

    /// <summary>
    /// Overlays clamp their own OffsetX and OffsetY, then normalize Grid and Components. Those two
    /// are passed without a null check here, unlike the optional lists elsewhere.
    /// </summary>
    private static IReadOnlyList<OverlayDefinition> NormalizeOverlays(
        string path,
        IReadOnlyList<OverlayDefinition> overlays,
        List<string> normalizations)
    {
        List<OverlayDefinition>? replacement = null;
        for (var overlayIndex = 0; overlayIndex < overlays.Count; overlayIndex++)
        {
            var overlay = overlays[overlayIndex];
            var overlayPath = $"{path}[{overlayIndex}]";
            var offsetX = overlay.OffsetX;
            var offsetY = overlay.OffsetY;
            // Offsets are tracked with a flag rather than compared after the fact. The flag is set
            // only when a clamp actually moved a value.
            var offsetsChanged = false;
            if (NormalizeOffset(offsetX, out var clampedOffsetX))
            {
                // Example: OffsetX 5000 is logged as "OffsetDefinitions[0].OffsetX 5000 -> 4096"
                // under whatever path was passed in, and 4096 is used from here on.
                normalizations.Add($"{overlayPath}.OffsetX {offsetX} -> {clampedOffsetX}");
                offsetX = clampedOffsetX;
                offsetsChanged = true;
            }

            if (NormalizeOffset(offsetY, out var clampedOffsetY))
            {
                normalizations.Add($"{overlayPath}.OffsetY {offsetY} -> {clampedOffsetY}");
                offsetY = clampedOffsetY;
                offsetsChanged = true;
            }

            var grid = NormalizeGrid($"{overlayPath}.Grid", overlay.Grid, normalizations);
            var components = NormalizeComponents(
                $"{overlayPath}.Components",
                overlay.Components,
                normalizations);

            // The rebuilt overlay takes all four values, so fields that were already in range are
            // copied over unchanged.
            if (offsetsChanged || grid != overlay.Grid || components != overlay.Components)
            {
                replacement ??= overlays.ToList();
                replacement[overlayIndex] = overlay with
                {
                    OffsetX = offsetX,
                    OffsetY = offsetY,
                    Grid = grid,
                    Components = components,
                };
            }
        }

        return replacement ?? overlays;
    }

    /// <summary>
    /// Popups follow the same steps as overlays: clamp both offsets, normalize the non-optional
    /// Grid and Components, rebuild only on change.
    /// </summary>
    private static IReadOnlyList<PopupDefinition> NormalizePopups(
        string path,
        IReadOnlyList<PopupDefinition> popups,
        List<string> normalizations)
    {
        List<PopupDefinition>? replacement = null;
        for (var popupIndex = 0; popupIndex < popups.Count; popupIndex++)
        {
            var popup = popups[popupIndex];
            var popupPath = $"{path}[{popupIndex}]";
            var offsetX = popup.OffsetX;
            var offsetY = popup.OffsetY;
            var offsetsChanged = false;
            if (NormalizeOffset(offsetX, out var clampedOffsetX))
            {
                normalizations.Add($"{popupPath}.OffsetX {offsetX} -> {clampedOffsetX}");
                offsetX = clampedOffsetX;
                offsetsChanged = true;
            }

            if (NormalizeOffset(offsetY, out var clampedOffsetY))
            {
                normalizations.Add($"{popupPath}.OffsetY {offsetY} -> {clampedOffsetY}");
                offsetY = clampedOffsetY;
                offsetsChanged = true;
            }

            var grid = NormalizeGrid($"{popupPath}.Grid", popup.Grid, normalizations);
            var components = NormalizeComponents(
                $"{popupPath}.Components",
                popup.Components,
                normalizations);

            if (offsetsChanged || grid != popup.Grid || components != popup.Components)
            {
                replacement ??= popups.ToList();
                replacement[popupIndex] = popup with
                {
                    OffsetX = offsetX,
                    OffsetY = offsetY,
                    Grid = grid,
                    Components = components,
                };
            }
        }

        return replacement ?? popups;
    }

    /// <summary>
    /// Recursion into component trees happens here and in NormalizeComponent, which calls back for
    /// Children. The depth therefore follows however deep the nesting goes.
    /// </summary>
    private static IReadOnlyList<ComponentDefinition> NormalizeComponents(
        string path,
        IReadOnlyList<ComponentDefinition> components,
        List<string> normalizations)
    {
        List<ComponentDefinition>? replacement = null;
        for (var componentIndex = 0; componentIndex < components.Count; componentIndex++)
        {
            var normalized = NormalizeComponent(
                $"{path}[{componentIndex}]",
                components[componentIndex],
                normalizations);
            // NormalizeComponent returns its input unchanged when nothing moved, so this
            // comparison holds for untouched components and no copy is made.
            if (normalized != components[componentIndex])
            {
                replacement ??= components.ToList();
                replacement[componentIndex] = normalized;
            }
        }

        return replacement ?? components;
    }

    /// <summary>
    /// Returns the same component instance unless a nested grid, rule, band, trigger or child list
    /// changed. Optional parts stay null when absent.
    /// </summary>
    private static ComponentDefinition NormalizeComponent(
        string path,
        ComponentDefinition component,
        List<string> normalizations)
    {
        var grid = component.Grid is null
            ? null
            : NormalizeGrid($"{path}.Grid", component.Grid, normalizations);
        var rules = component.Rules is null
            ? null
            : NormalizeRules($"{path}.Rules", component.Rules, normalizations);
        var bands = component.Bands is null
            ? null
            : NormalizeBands($"{path}.Bands", component.Bands, normalizations);
        var triggers = component.Triggers is null
            ? null
            : NormalizeTriggers($"{path}.Triggers", component.Triggers, normalizations);
        var children = component.Children is null
            ? null
            : NormalizeComponents($"{path}.Children", component.Children, normalizations);

        // Returning the original instance matters: NormalizeComponents compares against it to
        // decide whether to copy the list.
        if (grid == component.Grid
            && rules == component.Rules
            && bands == component.Bands
            && triggers == component.Triggers
            && children == component.Children)
        {
            return component;
        }

        return component with
        {
            Grid = grid,
            Rules = rules,
            Bands = bands,
            Triggers = triggers,
            Children = children,
        };
    }

    /// <summary>
    /// Clamps each rule's Priority into 0..100. Example: a priority of 250 becomes 100 and is
    /// logged as "...Rules[0].Priority 250 -&gt; 100".
    /// </summary>
    private static IReadOnlyList<ConditionalRule> NormalizeRules(
        string path,
        IReadOnlyList<ConditionalRule> rules,
        List<string> normalizations)
    {
        List<ConditionalRule>? replacement = null;
        for (var ruleIndex = 0; ruleIndex < rules.Count; ruleIndex++)
        {
            var rule = rules[ruleIndex];
            if (NormalizePriority(rule.Priority, out var clampedPriority))
            {
                normalizations.Add($"{path}[{ruleIndex}].Priority {rule.Priority} -> {clampedPriority}");
                replacement ??= rules.ToList();
                replacement[ruleIndex] = rule with { Priority = clampedPriority };
            }
        }

        return replacement ?? rules;
    }

    /// <summary>
    /// Bands have no numeric fields of their own. A band is rebuilt only when its Entries list
    /// comes back as a new instance.
    /// </summary>
    private static IReadOnlyList<ConditionalRuleBand> NormalizeBands(
        string path,
        IReadOnlyList<ConditionalRuleBand> bands,
        List<string> normalizations)
    {
        List<ConditionalRuleBand>? replacement = null;
        for (var bandIndex = 0; bandIndex < bands.Count; bandIndex++)
        {
            var band = bands[bandIndex];
            var entries = NormalizeBandEntries(
                $"{path}[{bandIndex}].Entries",
                band.Entries,
                normalizations);
            if (entries != band.Entries)
            {
                replacement ??= bands.ToList();
                replacement[bandIndex] = band with { Entries = entries };
            }
        }

        return replacement ?? bands;
    }

    /// <summary>
    /// Entry priorities are optional. Null priorities are skipped and never logged or replaced,
    /// while present ones use the same 0..100 range as rules.
    /// </summary>
    private static IReadOnlyList<ConditionalRuleBandEntry> NormalizeBandEntries(
        string path,
        IReadOnlyList<ConditionalRuleBandEntry> entries,
        List<string> normalizations)
    {
        List<ConditionalRuleBandEntry>? replacement = null;
        for (var entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            var entry = entries[entryIndex];
            if (entry.Priority is null)
            {
                continue;
            }

            if (NormalizePriority(entry.Priority.Value, out var clampedPriority))
            {
                normalizations.Add(
                    $"{path}[{entryIndex}].Priority {entry.Priority.Value} -> {clampedPriority}");
                replacement ??= entries.ToList();
                replacement[entryIndex] = entry with { Priority = clampedPriority };
            }
        }

        return replacement ?? entries;
    }

    /// <summary>
    /// Each trigger's Animation is read directly, without a null check. Its DurationMs and
    /// RepeatCount are clamped independently.
    /// </summary>
    private static IReadOnlyList<EventTrigger> NormalizeTriggers(
        string path,
        IReadOnlyList<EventTrigger> triggers,
        List<string> normalizations)
    {
        List<EventTrigger>? replacement = null;
        for (var triggerIndex = 0; triggerIndex < triggers.Count; triggerIndex++)
        {
            var trigger = triggers[triggerIndex];
            var animation = trigger.Animation;
            var durationChanged = NormalizeDuration(
                animation.DurationMs,
                out var clampedDuration);
            var repeatChanged = NormalizeRepeatCount(
                animation.RepeatCount,
                out var clampedRepeatCount);
            // Triggers with both values in range are skipped, so neither a log entry nor a copy is
            // produced for them.
            if (!durationChanged && !repeatChanged)
            {
                continue;
            }

            // Each field that moved is logged separately. A trigger with both out of range adds
            // two entries.
            if (durationChanged)
            {
                normalizations.Add(
                    $"{path}[{triggerIndex}].Animation.DurationMs {animation.DurationMs} -> {clampedDuration}");
            }

            if (repeatChanged)
            {
                normalizations.Add(
                    $"{path}[{triggerIndex}].Animation.RepeatCount {animation.RepeatCount} -> {clampedRepeatCount}");
            }

            replacement ??= triggers.ToList();
            // Both values are written back even if only one changed. For the unchanged one, the
            // clamped output equals the original, so it is preserved.
            replacement[triggerIndex] = trigger with
            {
                Animation = animation with
                {
                    DurationMs = clampedDuration,
                    RepeatCount = clampedRepeatCount,
                },
            };
        }

        return replacement ?? triggers;
    }

    /// <summary>
    /// Padding is always clamped. The four per-side paddings are clamped only when present, and
    /// null sides stay null in the rebuilt grid.
    /// </summary>
    private static DashboardGridDefinition NormalizeGrid(
        string path,
        DashboardGridDefinition grid,
        List<string> normalizations)
    {
        var padding = grid.Padding;
        var changed = false;
        if (NormalizePadding(padding, out var clampedPadding))
        {
            normalizations.Add($"{path}.Padding {padding} -> {clampedPadding}");
            padding = clampedPadding;
            changed = true;
        }

        // Each side starts at its original value and is overwritten only when clamped. A side that
        // is already in range is carried into the copy unchanged.
        int? paddingTop = grid.PaddingTop;
        if (grid.PaddingTop is not null
            && NormalizePadding(grid.PaddingTop.Value, out var clampedPaddingTop))
        {
            normalizations.Add($"{path}.PaddingTop {grid.PaddingTop.Value} -> {clampedPaddingTop}");
            paddingTop = clampedPaddingTop;
            changed = true;
        }

        int? paddingBottom = grid.PaddingBottom;
        if (grid.PaddingBottom is not null
            && NormalizePadding(grid.PaddingBottom.Value, out var clampedPaddingBottom))
        {
            normalizations.Add(
                $"{path}.PaddingBottom {grid.PaddingBottom.Value} -> {clampedPaddingBottom}");
            paddingBottom = clampedPaddingBottom;
            changed = true;
        }

        int? paddingLeft = grid.PaddingLeft;
        if (grid.PaddingLeft is not null
            && NormalizePadding(grid.PaddingLeft.Value, out var clampedPaddingLeft))
        {
            normalizations.Add($"{path}.PaddingLeft {grid.PaddingLeft.Value} -> {clampedPaddingLeft}");
            paddingLeft = clampedPaddingLeft;
            changed = true;
        }

        int? paddingRight = grid.PaddingRight;
        if (grid.PaddingRight is not null
            && NormalizePadding(grid.PaddingRight.Value, out var clampedPaddingRight))
        {
            normalizations.Add(
                $"{path}.PaddingRight {grid.PaddingRight.Value} -> {clampedPaddingRight}");
            paddingRight = clampedPaddingRight;
            changed = true;
        }

        // Returns the input grid when no field moved. The callers' grid comparisons rely on this
        // to avoid rebuilding parents.
        if (!changed)
        {
            return grid;
        }

        // Example: Padding -3 with PaddingTop 120 becomes Padding 0 and PaddingTop 100. Two
        // entries are logged, and the other sides are copied as they were.
        return grid with
        {
            Padding = padding,
            PaddingTop = paddingTop,
            PaddingBottom = paddingBottom,
            PaddingLeft = paddingLeft,
            PaddingRight = paddingRight,
        };
    }

    /// <summary>
    /// Returns true only when the value fell outside 0..100, with the clamped value in the out
    /// parameter. Example: 150 gives 100 and true, 40 gives 40 and false.
    /// </summary>
    private static bool NormalizePadding(int value, out int clamped)
    {
        clamped = Math.Clamp(value, PaddingMinimum, PaddingMaximum);
        return clamped != value;
    }

    /// <summary>
    /// Offsets are doubles clamped to -4096..4096. Example: -5000.5 gives -4096 and true, while
    /// 12.25 passes through with false.
    /// </summary>
    private static bool NormalizeOffset(double value, out double clamped)
    {
        clamped = Math.Clamp(value, OffsetMinimum, OffsetMaximum);
        return clamped != value;
    }

    /// <summary>
    /// Durations clamp to 50..10000 in the same units as DurationMs. Example: 20 gives 50 and true,
    /// 60000 gives 10000 and true.
    /// </summary>
    private static bool NormalizeDuration(int value, out int clamped)
    {
        clamped = Math.Clamp(
            value,
            AnimationDurationMsMinimum,
            AnimationDurationMsMaximum);
        return clamped != value;
    }

    /// <summary>
    /// Repeat counts clamp to -1..100. Example: -5 gives -1 and true, 250 gives 100 and true, 3
    /// passes through with false.
    /// </summary>
    private static bool NormalizeRepeatCount(int value, out int clamped)
    {
        clamped = Math.Clamp(
            value,
            AnimationRepeatCountMinimum,
            AnimationRepeatCountMaximum);
        return clamped != value;
    }

    /// <summary>
    /// Shared by NormalizeRules and NormalizeBandEntries, so rule priorities and band entry
    /// priorities always use the same 0..100 range.
    /// </summary>
    private static bool NormalizePriority(int value, out int clamped)
    {
        clamped = Math.Clamp(value, RulePriorityMinimum, RulePriorityMaximum);
        return clamped != value;
    }
}
