/*
 * Converts dashboard layouts from the legacy pod format, where a pod is only a typed
 * configuration, into component-based pods. MigrateLayout scans the top-level pods and every
 * screen layer, and returns the same layout instance when nothing needs work. Otherwise it
 * rebuilds every pod through MigratePod. A pod without components is expanded from a system
 * template picked by its legacy type, or into a generated cell grid for MultiValueGrid. Its
 * bindings are qualified, its style overrides are copied and classic colour rules are attached.
 * Pods that already have components only get their grid bindings repaired and the per-pod legacy
 * format string applied; every change is a new record made with `with`.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimOs.Core.Dashboard.Serialization;

public static class LegacyPodMigration
{
    /// <summary>
    /// Compared against the binding after MapLegacyBinding, so a legacy bare "FuelDelta" also
    /// matches. A SingleValue pod bound to it gets FuelSurplusRules.
    /// </summary>
    private const string FuelDeltaBinding = "Telemetry.FuelDelta";

    /// <summary>
    /// legacyPodFormatStrings is keyed by PodId and looked up separately for each pod at every
    /// level. Once any migration is needed, all pods and screens are rebuilt, not only the ones
    /// that need it.
    /// </summary>
    public static SimOs.Core.Dashboard.Models.DashboardLayout MigrateLayout(
        SimOs.Core.Dashboard.Models.DashboardLayout layout,
        IReadOnlyDictionary<string, string>? legacyPodFormatStrings = null)
    {
        bool topLevelPodsNeedMigration = NeedsMigration(layout.Pods);

        bool anyScreenNeedsMigration =
            layout.Screens.Any(s => s.Layers.Any(l => NeedsMigration(l.Pods)));

        // A non-empty format-string map forces the rebuild even when every pod is already
        // componentized, because the format strings are also applied to componentized pods.
        if (!topLevelPodsNeedMigration && !anyScreenNeedsMigration &&
            (legacyPodFormatStrings == null || legacyPodFormatStrings.Count == 0))
        {
            return layout;
        }

        // Top-level pods and screen pods go through the same MigratePod path, so a pod is treated
        // the same wherever it sits.
        var migratedPods = layout.Pods.Select(pod =>
            MigratePod(pod, FindLegacyPodFormatString(pod, legacyPodFormatStrings))).ToList();
        var migratedScreens = layout.Screens.Select(screen =>
            MigrateScreen(screen, legacyPodFormatStrings)).ToList();

        // Only Pods and Screens are replaced; every other layout property carries over through the
        // record copy.
        return layout with { Pods = migratedPods, Screens = migratedScreens };
    }

    /// <summary>
    /// Rebuilds each layer's pod list and copies all other screen and layer properties unchanged.
    /// Each pod's format string is found by its PodId, as for top-level pods.
    /// </summary>
    private static SimOs.Core.Dashboard.Models.DashboardScreen MigrateScreen(
        SimOs.Core.Dashboard.Models.DashboardScreen screen,
        IReadOnlyDictionary<string, string>? legacyPodFormatStrings)
    {
        var migratedLayers = screen.Layers.Select(layer =>
            layer with
            {
                Pods = layer.Pods.Select(pod =>
                    MigratePod(pod, FindLegacyPodFormatString(pod, legacyPodFormatStrings))).ToList()
            }).ToList();
        return screen with { Layers = migratedLayers };
    }

    /// <summary>
    /// Stops at the first pod that either has no components or is a componentized MultiValueGrid
    /// without Bindings. An empty list gives false.
    /// </summary>
    private static bool NeedsMigration(IReadOnlyList<SimOs.Core.Dashboard.Models.PodPlacement> pods)
    {
        foreach (var pod in pods)
        {
            if (!pod.HasComponents || NeedsMultiValueGridBindingRepair(pod))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Public entry for migrating a single pod with no legacy format string.
    /// </summary>
    public static SimOs.Core.Dashboard.Models.PodPlacement MigratePod(SimOs.Core.Dashboard.Models.PodPlacement pod)
        => MigratePod(pod, null);

    /// <summary>
    /// Takes one of three paths. A componentized pod is repaired and formatted. A pod whose type
    /// has no template id, or whose template id finds no template, is returned as it came. Any
    /// other pod is rebuilt from its template, with MultiValueGrid handled separately.
    /// </summary>
    private static SimOs.Core.Dashboard.Models.PodPlacement MigratePod(
        SimOs.Core.Dashboard.Models.PodPlacement pod,
        string? legacyFormatString)
    {
        // Repair runs first, so the format string is applied to the pod's final components.
        if (pod.HasComponents)
            return ApplyLegacyFormatString(RepairMultiValueGridBindings(pod), legacyFormatString);

        var config = pod.Configuration;

        if (!PodTypeToTemplateId.TryGetValue(config.Type, out var templateId)) return pod;
        var template = SimOs.Core.Dashboard.Templates.SystemPodTemplates.GetById(templateId);
        if (template is null) return pod;

        // The mapped binding feeds both PrimaryBinding and the classic-rule choice. For example, a
        // DeltaDisplay bound to "Delta" gets sign rules on "Telemetry.Delta".
        var primaryBinding = MapLegacyBinding(config.DataBinding);

        // MultiValueGrid uses only the template's DefaultRules; the template's grid and components
        // are replaced by cells generated from the bindings.
        if (config.Type == SimOs.Core.Dashboard.Models.PodType.MultiValueGrid)
            return MigrateMultiValueGrid(pod, config, primaryBinding, template.DefaultRules, legacyFormatString);

        var classicRules = ClassicColorRules(config.Type, primaryBinding);

        // Each template component gets the template default rules, plus the classic rules when its
        // Id equals the classic target for this type. The legacy format string is applied next.
        // Pod-level Rules hold defaults, classic rules and the pod's own rules in that order. The
        // current spans are recorded as the designed spans.
        return pod with
        {
            PrimaryBinding = primaryBinding,
            CycleBindings = config.CycleBindings?
                .Select(MapLegacyBinding).ToList(),
            ComponentGrid = template.Grid,
            Components = template.Components
                .Select(c => ApplyLegacyFormatString(
                    ApplyRules(
                        c,
                        template.DefaultRules,
                        classicRules,
                        ClassicColorTargets.GetValueOrDefault(config.Type)),
                    legacyFormatString))
                .ToList(),
            ComponentStyle = MigrateStyleOverrides(config.StyleOverrides),
            Rules = CombineRules(template.DefaultRules, classicRules, pod.Rules),
            DesignedColumnSpan = pod.ColumnSpan,
            DesignedRowSpan = pod.RowSpan
        };
    }

    /// <summary>
    /// Picks the legacy colour behaviour for a pod type. SingleValue gets rules only when bound to
    /// the fuel delta, DeltaDisplay gets sign rules on its own binding, and every other type gets
    /// none.
    /// </summary>
    private static IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule> ClassicColorRules(
        SimOs.Core.Dashboard.Models.PodType type, string primaryBinding) => type switch
        {
            SimOs.Core.Dashboard.Models.PodType.GearIndicator
                or SimOs.Core.Dashboard.Models.PodType.GearWithSpeed => GearColorRules,
            SimOs.Core.Dashboard.Models.PodType.PositionDisplay => PositionColorRules,
            SimOs.Core.Dashboard.Models.PodType.RpmBar => RpmZoneRules,
            SimOs.Core.Dashboard.Models.PodType.DeltaDisplay => DeltaSignRules(primaryBinding),
            SimOs.Core.Dashboard.Models.PodType.SingleValue when primaryBinding == FuelDeltaBinding => FuelSurplusRules,
            _ => Array.Empty<SimOs.Core.Dashboard.Components.ConditionalRule>()
        };

    /// <summary>
    /// Colours a negative delta one colour and a positive delta another, both with Priority 1. A
    /// value of exactly 0 matches neither rule. An empty binding gives no rules, since a rule needs
    /// a property to compare.
    /// </summary>
    private static IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule> DeltaSignRules(string primaryBinding)
    {
        if (string.IsNullOrEmpty(primaryBinding))
            return Array.Empty<SimOs.Core.Dashboard.Components.ConditionalRule>();

        return new[]
        {
            new SimOs.Core.Dashboard.Components.ConditionalRule
            {
                Property = primaryBinding,
                Operator = SimOs.Core.Conditions.ComparisonOp.LessThan,
                NumericThreshold = 0,
                TargetStyleProperty = "TextColor",
                TargetValue = "#00FF00",
                Priority = 1
            },
            new SimOs.Core.Dashboard.Components.ConditionalRule
            {
                Property = primaryBinding,
                Operator = SimOs.Core.Conditions.ComparisonOp.GreaterThan,
                NumericThreshold = 0,
                TargetStyleProperty = "TextColor",
                TargetValue = "#FF0000",
                Priority = 1
            }
        };
    }

    /// <summary>
    /// Concatenates default, classic and pod rules in that order. Returns null instead of an empty
    /// list when all three are empty or null, so a pod that had no rules still has Rules null.
    /// </summary>
    private static IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule>? CombineRules(
        IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule>? defaultRules,
        IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule> classicRules,
        IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule>? podRules)
    {
        var combined = new List<SimOs.Core.Dashboard.Components.ConditionalRule>();

        combined.AddRange(defaultRules ?? Array.Empty<SimOs.Core.Dashboard.Components.ConditionalRule>());
        combined.AddRange(classicRules);
        combined.AddRange(podRules ?? Array.Empty<SimOs.Core.Dashboard.Components.ConditionalRule>());

        return combined.Count > 0 ? combined : null;
    }

    /// <summary>
    /// Default rules go to every component whose Style is null or not marked IsLabel. Classic rules
    /// go only to the component whose Id equals classicTargetId under ordinal comparison. The
    /// component's own rules are appended last. For example, a gear template component with Id
    /// "gear" ends up with the defaults, then GearColorRules, then its own rules.
    /// </summary>
    private static SimOs.Core.Dashboard.Components.ComponentDefinition ApplyRules(
        SimOs.Core.Dashboard.Components.ComponentDefinition component,
        IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule>? defaultRules,
        IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule> classicRules,
        string? classicTargetId)
    {
        var rules = new List<SimOs.Core.Dashboard.Components.ConditionalRule>();

        if (defaultRules is { Count: > 0 } && component.Style?.IsLabel != true)
            rules.AddRange(defaultRules);

        if (classicRules.Count > 0
            && string.Equals(component.Id, classicTargetId, StringComparison.Ordinal))
        {
            rules.AddRange(classicRules);
        }

        // When neither default nor classic rules apply, the component is returned unchanged, own
        // rules included.
        if (rules.Count == 0) return component;
        if (component.Rules is { Count: > 0 }) rules.AddRange(component.Rules);
        return component with { Rules = rules };
    }

    private static SimOs.Core.Dashboard.Models.PodPlacement MigrateMultiValueGrid(
        SimOs.Core.Dashboard.Models.PodPlacement pod,
        SimOs.Core.Dashboard.Models.PodConfiguration config,
        string primaryBinding,
        IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule>? defaultRules,
        string? legacyFormatString)
    {
        // Always holds at least the primary binding, so cellCount is at least 1.
        var allBindings = BuildMultiValueGridBindings(config, primaryBinding);
        int cellCount = allBindings.Count;
        // Grid size by binding count: 1 gives 1x1, 2 to 4 give 2x2, 5 or 6 give 3x2, and 7 or more
        // give 3x3. With 5 bindings the cells fill (0,0), (1,0), (2,0), (0,1) and (1,1), and one
        // slot stays empty. Beyond 9 bindings only the first 9 get cells, but all bindings are
        // still stored on the pod.
        var (cols, rows) = cellCount switch
        {
            1 => (1, 1),
            <= 4 => (2, 2),
            <= 6 => (3, 2),
            _ => (3, 3)
        };

        var components = new List<SimOs.Core.Dashboard.Components.ComponentDefinition>();
        int idx = 0;
        // Fills row-major. Both loops stop once idx reaches cellCount, so partially filled grids
        // leave the trailing slots empty.
        for (int r = 0; r < rows && idx < cellCount; r++)
        {
            for (int c = 0; c < cols && idx < cellCount; c++, idx++)
            {
                // cellNum is 1-based and links cell N to the $BindingN placeholders used by its
                // children.
                int cellNum = idx + 1;
                // Each cell is a container split into a label row, a value row and a unit row,
                // with relative heights 0.25, 1.0 and 0.2.
                components.Add(new SimOs.Core.Dashboard.Components.ComponentDefinition
                {
                    Id = $"cell-{cellNum}",
                    Type = SimOs.Core.Dashboard.Components.ComponentType.Container,
                    Column = c,
                    Row = r,
                    Grid = new SimOs.Core.Dashboard.Models.DashboardGridDefinition
                    {
                        Columns = 1,
                        Rows = 3,
                        RowHeights = new[] { 0.25, 1.0, 0.2 } as IReadOnlyList<double>
                    },
                    Children = new[]
                    {
                        new SimOs.Core.Dashboard.Components.ComponentDefinition
                        {
                            // The label and unit children are marked IsLabel, so ApplyRules gives
                            // them no default rules and ApplyLegacyFormatString leaves their
                            // format alone. Only the value child picks up both.
                            Id = $"cell-{cellNum}-label",
                            Type = SimOs.Core.Dashboard.Components.ComponentType.Text,
                            Column = 0, Row = 0,
                            DataBinding = $"$Binding{cellNum}.Label",
                            Style = new SimOs.Core.Dashboard.Components.ComponentStyleOverrides
                            {
                                FontSize = 9,
                                IsLabel = true,
                                HorizontalAlignment = SimOs.Core.Dashboard.Models.HorizontalContentAlignment.Center
                            }
                        },
                        new SimOs.Core.Dashboard.Components.ComponentDefinition
                        {
                            Id = $"cell-{cellNum}-value",
                            Type = SimOs.Core.Dashboard.Components.ComponentType.Text,
                            Column = 0, Row = 1,
                            DataBinding = $"$Binding{cellNum}",
                            Style = new SimOs.Core.Dashboard.Components.ComponentStyleOverrides
                            {
                                FontSize = 14,
                                FontWeight = 700,
                                TabularNums = true,
                                HorizontalAlignment = SimOs.Core.Dashboard.Models.HorizontalContentAlignment.Center
                            }
                        },
                        new SimOs.Core.Dashboard.Components.ComponentDefinition
                        {
                            Id = $"cell-{cellNum}-unit",
                            Type = SimOs.Core.Dashboard.Components.ComponentType.Text,
                            Column = 0, Row = 2,
                            DataBinding = $"$Binding{cellNum}.Unit",
                            Style = new SimOs.Core.Dashboard.Components.ComponentStyleOverrides
                            {
                                FontSize = 8,
                                IsLabel = true,
                                HorizontalAlignment = SimOs.Core.Dashboard.Models.HorizontalContentAlignment.Center
                            }
                        }
                    }
                });
            }
        }

        // Rules and the format string are applied to the cell children only; the containers keep
        // no rules. No classic rules exist for this type, so an empty list and a null target are
        // passed.
        return pod with
        {
            PrimaryBinding = primaryBinding,
            Bindings = allBindings,
            CycleBindings = config.CycleBindings?.Select(MapLegacyBinding).ToList(),
            ComponentGrid = new SimOs.Core.Dashboard.Models.DashboardGridDefinition
            {
                Columns = cols,
                Rows = rows
            },
            Components = components.Select(c => c with
            {
                Children = c.Children?.Select(child =>
                    ApplyLegacyFormatString(ApplyRules(child, defaultRules, Array.Empty<SimOs.Core.Dashboard.Components.ConditionalRule>(), null), legacyFormatString)).ToList()
            }).ToList(),
            ComponentStyle = MigrateStyleOverrides(config.StyleOverrides),
            Rules = CombineRules(defaultRules, Array.Empty<SimOs.Core.Dashboard.Components.ConditionalRule>(), pod.Rules),
            DesignedColumnSpan = pod.ColumnSpan,
            DesignedRowSpan = pod.RowSpan
        };
    }

    /// <summary>
    /// Gives null when no map was supplied or the pod's PodId has no entry.
    /// </summary>
    private static string? FindLegacyPodFormatString(
        SimOs.Core.Dashboard.Models.PodPlacement pod,
        IReadOnlyDictionary<string, string>? legacyPodFormatStrings)
        => legacyPodFormatStrings is not null &&
           legacyPodFormatStrings.TryGetValue(pod.PodId, out var format)
            ? format
            : null;

    /// <summary>
    /// Leaves the pod untouched when the format is null or empty, or when it has no components;
    /// otherwise it patches each top-level component tree.
    /// </summary>
    private static SimOs.Core.Dashboard.Models.PodPlacement ApplyLegacyFormatString(
        SimOs.Core.Dashboard.Models.PodPlacement pod,
        string? legacyFormatString)
    {
        if (string.IsNullOrEmpty(legacyFormatString) || pod.Components is not { Count: > 0 })
            return pod;

        return pod with
        {
            Components = pod.Components.Select(component =>
                ApplyLegacyFormatString(component, legacyFormatString)).ToList()
        };
    }

    /// <summary>
    /// Walks the component tree depth-first, children before parent. A format string already set on
    /// a component always wins.
    /// </summary>
    private static SimOs.Core.Dashboard.Components.ComponentDefinition ApplyLegacyFormatString(
        SimOs.Core.Dashboard.Components.ComponentDefinition component,
        string? legacyFormatString)
    {
        if (string.IsNullOrEmpty(legacyFormatString)) return component;

        var children = component.Children?
            .Select(child => ApplyLegacyFormatString(child, legacyFormatString))
            .ToList();
        // A null Children list stays null and is not turned into an empty list.
        var patched = children is null ? component : component with { Children = children };
        // Only non-label Text components with a data binding display a formatted value, so only
        // they receive the legacy format.
        if (patched.Type == SimOs.Core.Dashboard.Components.ComponentType.Text
            && patched.Style?.IsLabel != true
            && !string.IsNullOrEmpty(patched.DataBinding)
            && patched.FormatString is null)
        {
            return patched with { FormatString = legacyFormatString };
        }

        return patched;
    }

    /// <summary>
    /// Handles MultiValueGrid pods that already have components but lack Bindings. It keeps the
    /// existing components and rebuilds the binding list from the legacy Configuration.
    /// </summary>
    private static SimOs.Core.Dashboard.Models.PodPlacement RepairMultiValueGridBindings(
        SimOs.Core.Dashboard.Models.PodPlacement pod)
    {
        if (!NeedsMultiValueGridBindingRepair(pod)) return pod;

        var bindings = BuildMultiValueGridBindings(pod.Configuration, pod.PrimaryBinding);
        if (bindings.Count == 0) return pod;

        // PrimaryBinding is reset to the first mapped binding. CycleBindings and ComponentStyle
        // keep any existing value and fall back to the legacy configuration. Designed spans fall
        // back to the current spans only when they are not positive.
        return pod with
        {
            PrimaryBinding = bindings[0],
            Bindings = bindings,
            CycleBindings = pod.CycleBindings
                ?? pod.Configuration.CycleBindings?.Select(MapLegacyBinding).ToList(),
            ComponentStyle = pod.ComponentStyle ?? MigrateStyleOverrides(pod.Configuration.StyleOverrides),
            DesignedColumnSpan = pod.DesignedColumnSpan > 0 ? pod.DesignedColumnSpan : pod.ColumnSpan,
            DesignedRowSpan = pod.DesignedRowSpan > 0 ? pod.DesignedRowSpan : pod.RowSpan
        };
    }

    /// <summary>
    /// `is not { Count: &gt; 0 }` is true for both null and empty Bindings.
    /// </summary>
    private static bool NeedsMultiValueGridBindingRepair(SimOs.Core.Dashboard.Models.PodPlacement pod)
        => pod.Configuration.Type == SimOs.Core.Dashboard.Models.PodType.MultiValueGrid
           && pod.HasComponents
           && pod.Bindings is not { Count: > 0 };

    /// <summary>
    /// Produces the primary binding followed by the secondary bindings in their configured order,
    /// each passed through MapLegacyBinding. For example, a primary "Speed" with secondaries "Rpm"
    /// and "Car.Gear" gives "Telemetry.Speed", "Telemetry.Rpm", "Car.Gear".
    /// </summary>
    private static List<string> BuildMultiValueGridBindings(
        SimOs.Core.Dashboard.Models.PodConfiguration config,
        string? primaryBinding)
    {
        // The pod's own primary binding takes precedence; the legacy DataBinding is used only when
        // it is null or empty.
        var effectivePrimary = string.IsNullOrEmpty(primaryBinding) ? config.DataBinding : primaryBinding;
        var allBindings = new List<string> { MapLegacyBinding(effectivePrimary) };
        if (config.SecondaryBindings is { Count: > 0 })
            foreach (var binding in config.SecondaryBindings)
                allBindings.Add(MapLegacyBinding(binding));

        return allBindings;
    }

    /// <summary>
    /// Null or empty input is returned as is. Any name containing a dot is treated as already
    /// qualified. A bare name gets the "Telemetry." prefix, so "Gear" becomes "Telemetry.Gear"
    /// while "Session.Lap" stays unchanged.
    /// </summary>
    internal static string MapLegacyBinding(string binding)
    {
        if (string.IsNullOrEmpty(binding)) return binding;
        if (binding.Contains('.')) return binding;
        return "Telemetry." + binding;
    }

    /// <summary>
    /// Copies the legacy overrides field by field into the component style type. The legacy
    /// BackgroundImagePath lands in BackgroundImageKey. A null input yields null, so the pod gets
    /// no ComponentStyle.
    /// </summary>
    private static SimOs.Core.Dashboard.Components.ComponentStyleOverrides? MigrateStyleOverrides(
        SimOs.Core.Dashboard.Models.PodStyleOverrides? legacy)
    {
        if (legacy is null) return null;
        return new SimOs.Core.Dashboard.Components.ComponentStyleOverrides
        {
            BackgroundColor = legacy.BackgroundColor,
            ForegroundColor = legacy.ForegroundColor,
            AccentColor = legacy.AccentColor,
            LabelColor = legacy.LabelColor,
            CornerRadius = legacy.CornerRadius,
            CornerRadiusTopLeft = legacy.CornerRadiusTopLeft,
            CornerRadiusTopRight = legacy.CornerRadiusTopRight,
            CornerRadiusBottomLeft = legacy.CornerRadiusBottomLeft,
            CornerRadiusBottomRight = legacy.CornerRadiusBottomRight,
            Padding = legacy.Padding,
            PaddingTop = legacy.PaddingTop,
            PaddingBottom = legacy.PaddingBottom,
            PaddingLeft = legacy.PaddingLeft,
            PaddingRight = legacy.PaddingRight,
            ShowLabel = legacy.ShowLabel,
            CustomLabel = legacy.CustomLabel,
            DecimalPlaces = legacy.DecimalPlaces,
            ShowUnit = legacy.ShowUnit,
            ShowHeaderBar = legacy.ShowHeaderBar,
            HeaderBackgroundColor = legacy.HeaderBackgroundColor,
            HeaderForegroundColor = legacy.HeaderForegroundColor,
            HeaderHeight = legacy.HeaderHeight,
            BorderColor = legacy.BorderColor,
            BorderThickness = legacy.BorderThickness,
            BorderGradientStart = legacy.BorderGradientStart,
            BorderGradientEnd = legacy.BorderGradientEnd,
            BorderGradientAngle = legacy.BorderGradientAngle,
            BackgroundGradientStart = legacy.BackgroundGradientStart,
            BackgroundGradientEnd = legacy.BackgroundGradientEnd,
            BackgroundGradientAngle = legacy.BackgroundGradientAngle,
            BackgroundImageKey = legacy.BackgroundImagePath,
            GearPaths = legacy.GearPaths
        };
    }

    /// <summary>
    /// Maps each legacy pod type to the id of the system template it expands into. A type missing
    /// from this map is left unmigrated by MigratePod.
    /// </summary>
    private static readonly Dictionary<SimOs.Core.Dashboard.Models.PodType, string> PodTypeToTemplateId = new()
    {
        [SimOs.Core.Dashboard.Models.PodType.SingleValue] = "system:single-value",
        [SimOs.Core.Dashboard.Models.PodType.DualValue] = "system:dual-value",
        [SimOs.Core.Dashboard.Models.PodType.GearIndicator] = "system:gear-indicator",
        [SimOs.Core.Dashboard.Models.PodType.GearWithSpeed] = "system:gear-with-speed",
        [SimOs.Core.Dashboard.Models.PodType.RpmBar] = "system:rpm-bar",
        [SimOs.Core.Dashboard.Models.PodType.DeltaDisplay] = "system:delta-display",
        [SimOs.Core.Dashboard.Models.PodType.LapTimesStack] = "system:lap-times-stack",
        [SimOs.Core.Dashboard.Models.PodType.MultiValueGrid] = "system:multi-value-grid",
        [SimOs.Core.Dashboard.Models.PodType.SpeedDisplay] = "system:speed-display",
        [SimOs.Core.Dashboard.Models.PodType.PositionDisplay] = "system:position-display",
        [SimOs.Core.Dashboard.Models.PodType.GapDisplay] = "system:gap-display",
        [SimOs.Core.Dashboard.Models.PodType.SessionTimer] = "system:session-timer",
        [SimOs.Core.Dashboard.Models.PodType.LapCounter] = "system:lap-counter",
        [SimOs.Core.Dashboard.Models.PodType.VerticalBars] = "system:vertical-bars",
        [SimOs.Core.Dashboard.Models.PodType.FuelGauge] = "system:fuel-gauge",
        [SimOs.Core.Dashboard.Models.PodType.TireTemps] = "system:tire-temps",
        [SimOs.Core.Dashboard.Models.PodType.IncidentCounter] = "system:incident-counter",
        [SimOs.Core.Dashboard.Models.PodType.BrakeBiasDisplay] = "system:brake-bias",
        [SimOs.Core.Dashboard.Models.PodType.TractionControlDisplay] = "system:traction-control",
        [SimOs.Core.Dashboard.Models.PodType.AbsDisplay] = "system:abs",
        [SimOs.Core.Dashboard.Models.PodType.EngineMapDisplay] = "system:engine-map",
        [SimOs.Core.Dashboard.Models.PodType.FlagDisplay] = "system:flag-display",
        [SimOs.Core.Dashboard.Models.PodType.Empty] = "system:empty",
    };

    /// <summary>
    /// For each type with classic colour rules, names the template component Id that receives them;
    /// ApplyRules matches this Id exactly.
    /// </summary>
    private static readonly Dictionary<SimOs.Core.Dashboard.Models.PodType, string> ClassicColorTargets = new()
    {
        [SimOs.Core.Dashboard.Models.PodType.GearIndicator] = "gear",
        [SimOs.Core.Dashboard.Models.PodType.GearWithSpeed] = "gear",
        [SimOs.Core.Dashboard.Models.PodType.PositionDisplay] = "position",
        [SimOs.Core.Dashboard.Models.PodType.RpmBar] = "rpm-bar",
        [SimOs.Core.Dashboard.Models.PodType.DeltaDisplay] = "value",
        [SimOs.Core.Dashboard.Models.PodType.SingleValue] = "value",
    };

    /// <summary>
    /// Rules on the gear value matching 0 and -1; the -1 rule carries the higher Priority of 2.
    /// </summary>
    private static readonly IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule> GearColorRules = new[]
    {
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.Gear", Operator = SimOs.Core.Conditions.ComparisonOp.Equals, NumericThreshold = 0,
            TargetStyleProperty = "TextColor", TargetValue = "#808080", Priority = 1
        },
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.Gear", Operator = SimOs.Core.Conditions.ComparisonOp.Equals, NumericThreshold = -1,
            TargetStyleProperty = "TextColor", TargetValue = "#FFFF00", Priority = 2
        }
    };

    /// <summary>
    /// Position 1 satisfies both rules, the less-or-equal-3 rule at Priority 1 and the equals-1
    /// rule at Priority 2. Positions 2 and 3 match only the first.
    /// </summary>
    private static readonly IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule> PositionColorRules = new[]
    {
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.Position", Operator = SimOs.Core.Conditions.ComparisonOp.LessOrEqual, NumericThreshold = 3,
            TargetStyleProperty = "TextColor", TargetValue = "#00FF00", Priority = 1
        },
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.Position", Operator = SimOs.Core.Conditions.ComparisonOp.Equals, NumericThreshold = 1,
            TargetStyleProperty = "TextColor", TargetValue = "#FFD700", Priority = 2
        }
    };

    /// <summary>
    /// Bar fill zones relative to Telemetry.MaxRpm, each at a higher Priority. With MaxRpm 8000,
    /// the thresholds are 5600, 6800 and 7600. An Rpm of 7000 matches the base rule and the 0.70
    /// and 0.85 rules, but not the 0.95 rule.
    /// </summary>
    private static readonly IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule> RpmZoneRules = new[]
    {
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.Rpm", Operator = SimOs.Core.Conditions.ComparisonOp.GreaterOrEqual, NumericThreshold = 0,
            TargetStyleProperty = "BarFillColor", TargetValue = "#32CD32", Priority = 1
        },
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.Rpm",
            Operator = SimOs.Core.Conditions.ComparisonOp.GreaterThan,
            PropertyThreshold = "Telemetry.MaxRpm",
            ThresholdMultiplier = 0.70,
            TargetStyleProperty = "BarFillColor", TargetValue = "#FFFF00", Priority = 2
        },
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.Rpm",
            Operator = SimOs.Core.Conditions.ComparisonOp.GreaterThan,
            PropertyThreshold = "Telemetry.MaxRpm",
            ThresholdMultiplier = 0.85,
            TargetStyleProperty = "BarFillColor", TargetValue = "#FFA500", Priority = 3
        },
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.Rpm",
            Operator = SimOs.Core.Conditions.ComparisonOp.GreaterThan,
            PropertyThreshold = "Telemetry.MaxRpm",
            ThresholdMultiplier = 0.95,
            TargetStyleProperty = "BarFillColor", TargetValue = "#FF0000", Priority = 4
        }
    };

    /// <summary>
    /// A positive fuel delta and a negative one each get their own text colour, both at Priority 1.
    /// A delta of exactly 0 matches neither.
    /// </summary>
    private static readonly IReadOnlyList<SimOs.Core.Dashboard.Components.ConditionalRule> FuelSurplusRules = new[]
    {
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.FuelDelta",
            Operator = SimOs.Core.Conditions.ComparisonOp.GreaterThan,
            NumericThreshold = 0,
            TargetStyleProperty = "TextColor", TargetValue = "#00FF00", Priority = 1
        },
        new SimOs.Core.Dashboard.Components.ConditionalRule
        {
            Property = "Telemetry.FuelDelta",
            Operator = SimOs.Core.Conditions.ComparisonOp.LessThan,
            NumericThreshold = 0,
            TargetStyleProperty = "TextColor", TargetValue = "#FF0000", Priority = 1
        }
    };
}
