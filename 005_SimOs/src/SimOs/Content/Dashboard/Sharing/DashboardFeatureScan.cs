/*
 * Checks a shared dashboard layout against fixed size caps and lists of known enum names, and
 * reports the first problem it finds as a DashboardScanFinding, or null when there is none.
 * CheckExpansion works on the raw JSON: it adds up the node count and serialized length of a
 * custom template each time an object names that template in templateRef. Scan walks the typed
 * layout with a Walker whose counters build up over the whole walk. A failed check throws a
 * private FindingException, which Scan turns back into its finding. Pods copied from screen
 * layers, and built-in popups and overlays left unchanged, are still checked but add nothing to
 * the counters.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Dashboard.Templates;

namespace SimOs.Content.Dashboard.Sharing;

internal static class DashboardFeatureScan
{
    /// <summary>
    /// Names accepted for a condition's Type; Condition compares against them ignoring case.
    /// </summary>
    private static readonly string[] ConditionTypes = { "simple", "compound", "not" };
    /// <summary>
    /// Serialized JSON of each built-in overlay, keyed by Id. It is built once on first use and
    /// compared with a layout overlay's own serialization to decide whether that overlay is an
    /// unchanged default. ToDictionary throws if two built-ins share an Id.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> DefaultOverlays = new(() =>
        BuiltInOverlayDefinitions.GetDefaults().ToDictionary(
            overlay => overlay.Id,
            overlay => JsonSerializer.Serialize(DashboardModelConverter.OverlayDefinitionToJson(overlay), ContentJsonContext.Default.JsonOverlayDefinition),
            StringComparer.Ordinal));
    /// <summary>
    /// Built the same way as DefaultOverlays, but for the built-in popups.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> DefaultPopups = new(() =>
        BuiltInPopupDefinitions.GetDefaults().ToDictionary(
            popup => popup.Id,
            popup => JsonSerializer.Serialize(DashboardModelConverter.PopupDefinitionToJson(popup), ContentJsonContext.Default.JsonPopupDefinition),
            StringComparer.Ordinal));

    /// <summary>
    /// Carries a finding out of any depth of the walk. The standard constructors exist only for the
    /// usual exception shape and file the message as TooComplex.
    /// </summary>
    private sealed class FindingException : Exception
    {
        public FindingException() => Finding = new DashboardScanFinding(DashboardScanIssue.TooComplex, string.Empty);
        public FindingException(string message) : base(message) => Finding = new DashboardScanFinding(DashboardScanIssue.TooComplex, message);
        public FindingException(string message, Exception innerException) : base(message, innerException) => Finding = new DashboardScanFinding(DashboardScanIssue.TooComplex, message);
        public FindingException(DashboardScanFinding finding) : base(finding.Detail) => Finding = finding;
        public DashboardScanFinding Finding { get; }
    }

    /// <summary>
    /// Runs without the typed model. Each template in customTemplates that has a string templateId
    /// gets a size pair: its component count and the length of its JSON text. Every object
    /// elsewhere whose templateRef names that id adds the pair to running totals. The layout fails
    /// if the totals exceed 512 nodes or 16 MiB of text. Example: a 10-node template referenced 60
    /// times gives 600 nodes, so the layout fails even though the template is small.
    /// </summary>
    internal static DashboardScanFinding CheckExpansion(JsonObject root)
    {
        var templates = new Dictionary<string, (long Nodes, long Weight)>(StringComparer.Ordinal);
        // If customTemplates is missing or is not an array, nothing is sized, and no templateRef
        // can add anything.
        var customTemplates = root["customTemplates"] as JsonArray ?? new JsonArray();
        foreach (var item in customTemplates)
        {
            if ((item?["templateId"] as JsonValue) is { } id && id.TryGetValue<string>(out var value))
            {
                // If two templates share an id, the later one wins. Items without a string
                // templateId are skipped.
                templates[value] = (CountNodes(item["components"]), item.ToJsonString().Length);
            }
        }

        long nodes = 0, weight = 0;
        // Template bodies are not walked (see CountReferences), so a reference inside a template
        // is not multiplied again.
        CountReferences(root, templates, ref nodes, ref weight);
        return nodes <= 512 && weight <= 16 * 1024 * 1024
            ? null
            : new DashboardScanFinding(DashboardScanIssue.TooComplex, "templates");
    }

    /// <summary>
    /// Returns null when every check passes. Otherwise it returns the finding from the first check
    /// that failed. Only FindingException is caught, so any other exception reaches the caller.
    /// </summary>
    internal static DashboardScanFinding Scan(JsonDashboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var walker = new Walker();
        try
        {
            walker.Layout(layout);
            return null;
        }
        catch (FindingException exception)
        {
            return exception.Finding;
        }
    }

    /// <summary>
    /// Counts each array entry plus all of its nested children. Example: [A{children:[B,C]}] gives
    /// 1 + (1 + 1) = 3. A null entry or a non-array value counts as having no children.
    /// </summary>
    private static long CountNodes(JsonNode components)
    {
        long count = 0;
        foreach (var item in components as JsonArray ?? new JsonArray())
        {
            count += 1 + CountNodes(item?["children"]);
        }

        return count;
    }

    /// <summary>
    /// Depth-first walk that adds a template's size for each matching templateRef it meets. Values
    /// that are neither arrays nor objects are ignored.
    /// </summary>
    private static void CountReferences(
        JsonNode node,
        Dictionary<string, (long Nodes, long Weight)> sizes,
        ref long nodes,
        ref long weight)
    {
        switch (node)
        {
            case JsonArray array:
                foreach (var item in array)
                {
                    CountReferences(item, sizes, ref nodes, ref weight);
                }

                break;
            case JsonObject obj:
                // A templateRef naming an unknown id, or holding a non-string value, adds nothing.
                // The object's other members are still walked.
                if ((obj["templateRef"] as JsonValue) is { } reference
                    && reference.TryGetValue<string>(out var id)
                    && sizes.TryGetValue(id, out var size))
                {
                    nodes += size.Nodes;
                    weight += size.Weight;
                }

                foreach (var child in obj)
                {
                    // Skips every property named customTemplates at any depth, so that template
                    // definitions are not counted as references to themselves.
                    if (child.Key != "customTemplates")
                    {
                        CountReferences(child.Value, sizes, ref nodes, ref weight);
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Holds the state for one Scan call. The counters are caps over the whole layout, not per
    /// screen or per pod, so each walk needs a fresh Walker.
    /// </summary>
    private sealed class Walker
    {
        /// <summary>
        /// Keys of the form "popup:id" or "overlay:id". They let only the first unchanged copy of
        /// each built-in be exempt from counting.
        /// </summary>
        private readonly HashSet<string> _exemptDefaults = new(StringComparer.Ordinal);
        private int _pods, _components, _rules, _conditionNodes, _triggers;
        /// <summary>
        /// While true, the counters stay where they are, but every value check still runs.
        /// </summary>
        private bool _uncounted;

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure. Because of that order,
        /// which problem is reported depends on where it sits in the layout as well as what it is.
        /// </summary>
        public void Layout(JsonDashboardLayout layout)
        {
            Length(layout.Name, 128, "name");
            Length(layout.Id, 128, "id");
            Known<DashboardResizeMode>(layout.ResizeMode, "resize mode");
            Known<BackgroundImageStretch>(layout.Theme?.BackgroundImageStretch, "background image stretch");
            // Width and height must each fall within 64–4096.
            if (layout.TargetWidth is < 64 or > 4096 || layout.TargetHeight is < 64 or > 4096)
            {
                TooComplex("viewport");
            }

            Grid(layout.Grid);
            if (layout.Screens is { Count: > 16 })
            {
                TooComplex("screens");
            }

            // Counts how many times each exact pod serialization appears across all screen layers.
            // Null screens, layers and pods are skipped here. They are rejected later when the
            // screens are walked.
            var inheritedPods = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var pod in (layout.Screens ?? []).SelectMany(screen => screen?.Layers ?? []).SelectMany(layer => layer?.Pods ?? []))
            {
                if (pod != null)
                {
                    var key = JsonSerializer.Serialize(pod, ContentJsonContext.Default.JsonPodPlacement);
                    inheritedPods[key] = inheritedPods.GetValueOrDefault(key) + 1;
                }
            }

            foreach (var pod in Items(layout.Pods, "pods"))
            {
                var key = JsonSerializer.Serialize(pod, ContentJsonContext.Default.JsonPodPlacement);
                // A top-level pod that matches a layer pod uses up one of that pod's copies and is
                // walked uncounted, because the layer copy is counted later. Example: a layer
                // holds P twice and the top level holds P three times. The first two top-level
                // copies are uncounted and the third is counted.
                if (inheritedPods.TryGetValue(key, out var count) && count > 0)
                {
                    inheritedPods[key] = count - 1;
                    Uncounted(() => Pod(pod));
                    continue;
                }
                Pod(pod);
            }

            Components(layout.FreeformComponents, 1);

            foreach (var style in Items(layout.Styles?.Values, "styles"))
            {
                Style(style);
            }

            foreach (var template in Items(layout.CustomTemplates, "customTemplates"))
            {
                Known<TemplateTarget>(template.Target, "template target");
                Grid(template.Grid);
                // A template with null components is rejected, while a null template grid, style
                // or rule list is allowed.
                Components(Required(template.Components, "template components"), 1);
                Style(template.DefaultStyle);
                Rules(template.DefaultRules);
            }

            if (layout.Colorways is { Count: > 16 })
            {
                TooComplex("colorways");
            }

            foreach (var colorway in Items(layout.Colorways, "colorways"))
            {
                Length(colorway.Id, 64, "colorway id");
                Length(colorway.Name, 128, "colorway name");
                // Color keys must be known theme token names. The color values themselves are not
                // checked.
                foreach (var color in colorway.Colors?.Keys ?? Enumerable.Empty<string>())
                {
                    if (!DashboardThemeColorTokens.IsKnownName(color))
                    {
                        Unknown("colorway color", color);
                    }
                }

                foreach (var style in Items(colorway.ComponentStyles?.Values, "colorway component styles"))
                {
                    Style(style);
                }
            }

            // Running totals of popup and overlay definitions, covering the layout and every
            // screen. Unchanged defaults are included, because these totals come from list
            // lengths.
            var popupIds = (layout.PopupDefinitions?.Count ?? 0);
            var overlayIds = (layout.OverlayDefinitions?.Count ?? 0);
            foreach (var screen in Items(layout.Screens, "screens"))
            {
                Grid(screen.Grid);
                var layers = Required(screen.Layers, "layers");
                if (layers.Count > 16)
                {
                    TooComplex("layers");
                }
                foreach (var layer in Items(layers, "layers"))
                {
                    Condition(layer.VisibilityRule, 1);
                    Pods(Required(layer.Pods, "layer pods"));
                }
                foreach (var rule in Items(screen.SwitchRules, "switchRules"))
                {
                    Condition(rule.Condition, 1);
                }
                Popups(screen.ScreenPopups);
                Overlays(screen.ScreenOverlays);
                popupIds += screen.ScreenPopups?.Count ?? 0;
                overlayIds += screen.ScreenOverlays?.Count ?? 0;
            }
            Popups(layout.PopupDefinitions);
            Overlays(layout.OverlayDefinitions);
            // The 64 caps are checked only after every screen and the layout-level lists have been
            // walked. Any finding from inside those definitions is therefore reported first.
            if (popupIds > 64)
            {
                TooComplex("popups");
            }
            if (overlayIds > 64)
            {
                TooComplex("overlays");
            }

            // Overlay elements here draw on the same 512 component allowance as components.
            foreach (var overlay in Items(layout.Overlays, "overlays"))
            {
                Known<OverlayType>(overlay.OverlayType, "overlay type");
                Grid(overlay.Grid);
                Known<OverlayAnchor>(overlay.Anchor, "overlay anchor");
                foreach (var element in Items(Required(overlay.Elements, "overlay elements"), "overlay elements"))
                {
                    CountComponent();
                    Known<OverlayElementType>(element.Type, "overlay element type");
                    Known<OverlayButtonAction>(element.ButtonAction, "overlay button action");
                    Known<HorizontalContentAlignment>(element.StyleOverrides?.HorizontalAlignment, "horizontal alignment");
                    Known<VerticalContentAlignment>(element.StyleOverrides?.VerticalAlignment, "vertical alignment");
                }
            }
        }

        /// <summary>
        /// A null value counts as an unknown feature, named "field: null", rather than as a
        /// complexity problem.
        /// </summary>
        private static T Required<T>(T value, string field) where T : class
            => value ?? throw new FindingException(new DashboardScanFinding(DashboardScanIssue.UnknownFeature, field + ": null"));

        /// <summary>
        /// A null list yields nothing. A null element throws only when enumeration reaches it, so
        /// the elements before it have already been checked.
        /// </summary>
        private static IEnumerable<T> Items<T>(IEnumerable<T> list, string field) where T : class
        {
            foreach (var item in list ?? [])
            {
                yield return Required(item, field);
            }
        }

        /// <summary>
        /// A missing grid passes. Otherwise columns and rows must be 1–64, each track list may hold
        /// at most 64 entries, and the gap must be 0–4096. Every padding must be 0–100, and a null
        /// padding passes.
        /// </summary>
        private static void Grid(JsonGridDefinition grid)
        {
            if (grid is null)
            {
                return;
            }
            if (grid is not { Columns: >= 1 and <= 64, Rows: >= 1 and <= 64 }
                || grid.ColumnWidths?.Count > 64 || grid.ColumnDefinitions?.Count > 64
                || grid.RowHeights?.Count > 64 || grid.RowDefinitions?.Count > 64
                || grid.CellGap is < 0 or > 4096
                || !new int?[] { grid.Padding, grid.PaddingTop, grid.PaddingBottom, grid.PaddingLeft, grid.PaddingRight }
                    .All(padding => padding is not (< 0 or > 100)))
            {
                TooComplex("grid");
            }
            foreach (var track in Items(grid.ColumnDefinitions, "columnDefinitions")
                .Concat(Items(grid.RowDefinitions, "rowDefinitions")))
            {
                // NaN and infinities are rejected along with values outside 0–4096.
                if (!double.IsFinite(track.Value) || track.Value is < 0 or > 4096)
                {
                    TooComplex("grid");
                }
            }
            foreach (var value in (grid.ColumnWidths ?? []).Concat(grid.RowHeights ?? []))
            {
                if (!double.IsFinite(value) || value is < 0 or > 4096)
                {
                    TooComplex("grid");
                }
            }
        }

        /// <summary>
        /// A missing radius passes. A present radius must be finite and within 0–64.
        /// </summary>
        private static void Blur(double? radius)
        {
            if (radius is { } value && (!double.IsFinite(value) || value is < 0 or > 64))
            {
                TooComplex("effect");
            }
        }

        private static void Style(JsonComponentStyleOverrides style)
        {
            if (style is null)
            {
                return;
            }
            Known<FontSizeMode>(style.FontSizeMode, "font size mode");
            Known<FontRenderMode>(style.FontRenderMode, "font render mode");
            Known<HorizontalContentAlignment>(style.HorizontalAlignment, "horizontal alignment");
            Known<VerticalContentAlignment>(style.VerticalAlignment, "vertical alignment");
            Known<BlendMode>(style.BlendMode, "blend mode");
            Blur(style.Shadow?.BlurRadius);
            Blur(style.Glow?.BlurRadius);
            Length(style.IconPathOverride, 8192, "iconPathOverride");
            foreach (var path in style.IconMap?.Values ?? Enumerable.Empty<string>())
            {
                Length(path, 8192, "iconMap");
            }
        }

        private static void PodStyle(JsonPodStyleOverrides style)
        {
            if (style is null)
            {
                return;
            }
            Known<HorizontalContentAlignment>(style.LabelHorizontalAlignment, "label horizontal alignment");
            Known<VerticalContentAlignment>(style.LabelVerticalAlignment, "label vertical alignment");
            Known<HorizontalContentAlignment>(style.ValueHorizontalAlignment, "value horizontal alignment");
            Known<VerticalContentAlignment>(style.ValueVerticalAlignment, "value vertical alignment");
        }

        /// <summary>
        /// Null or empty passes. Otherwise the value must be a defined member name, matched
        /// ignoring case. The check on the first letter rejects numeric strings, which
        /// Enum.TryParse would otherwise accept. The comma check rejects combined flag lists such
        /// as "A,B".
        /// </summary>
        private static void Known<TEnum>(string value, string feature) where TEnum : struct, Enum
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            if (char.IsLetter(value[0]) is false || value.Contains(',', StringComparison.Ordinal)
                || Enum.TryParse<TEnum>(value, ignoreCase: true, out var parsed) is false
                || Enum.IsDefined(parsed) is false)
            {
                Unknown(feature, value);
            }
        }

        /// <summary>
        /// A null string passes. Only the length is capped.
        /// </summary>
        private static void Length(string value, int max, string field)
        {
            if (value != null && value.Length > max)
            {
                TooComplex(field);
            }
        }

        private static void Unknown(string feature, string value)
            => throw new FindingException(new DashboardScanFinding(DashboardScanIssue.UnknownFeature, feature + ": " + value));

        private static void TooComplex(string cap)
            => throw new FindingException(new DashboardScanFinding(DashboardScanIssue.TooComplex, cap));

        /// <summary>
        /// Sets the flag for the duration of walk and then restores its earlier value, so nested
        /// uncounted walks do not clear an outer one. The finally block also restores it when walk
        /// throws.
        /// </summary>
        private void Uncounted(Action walk)
        {
            var original = _uncounted;
            _uncounted = true;
            try
            {
                walk();
            }
            finally
            {
                _uncounted = original;
            }
        }

        /// <summary>
        /// Holds only when the id matches a built-in and the serializations are identical,
        /// character for character. The Add at the end runs only after both hold, and it fails for
        /// a repeat. So a second unchanged copy with the same id is counted like any other
        /// definition.
        /// </summary>
        private bool IsUnchangedDefault(Dictionary<string, string> defaults, string prefix, string id, string json)
            => id != null && defaults.TryGetValue(id, out var expected)
                && string.Equals(expected, json, StringComparison.Ordinal)
                && _exemptDefaults.Add(prefix + id);

        /// <summary>
        /// Components and overlay elements share one cap of 512.
        /// </summary>
        private void CountComponent()
        {
            if (!_uncounted && ++_components > 512)
            {
                TooComplex("components");
            }
        }

        private void Pods(List<JsonPodPlacement> pods)
        {
            foreach (var pod in Items(pods, "pods"))
            {
                Pod(pod);
            }
        }

        private void Pod(JsonPodPlacement pod)
        {
            if (!_uncounted && ++_pods > 256)
            {
                TooComplex("pods");
            }
            Known<PodType>(pod.Type, "pod type");
            Grid(pod.ComponentGrid);
            Length(pod.PodId, 128, "podId");
            Components(pod.Components, 1);
            PodStyle(pod.StyleOverrides);
            Style(pod.ComponentStyle);
            Rules(pod.Rules);
            Bands(pod.Bands);
            Triggers(pod.Triggers);
        }

        /// <summary>
        /// Depth starts at 1 for each top-level list. A non-null list at depth 17 is rejected even
        /// when it is empty, so the deepest allowed component is at depth 16.
        /// </summary>
        private void Components(List<JsonComponentDefinition> components, int depth)
        {
            if (components is null)
            {
                return;
            }
            if (depth > 16)
            {
                TooComplex("component depth");
            }
            foreach (var component in Items(components, "components"))
            {
                CountComponent();
                // A component with no type is rejected, while Known alone would let an empty type
                // through.
                if (string.IsNullOrEmpty(component.Type))
                {
                    Unknown("component type", "(missing)");
                }
                Known<ComponentType>(component.Type, "component type");
                Grid(component.Grid);
                Known<ButtonAction>(component.ButtonAction, "button action");
                Length(component.Id, 128, "component id");
                Length(component.StaticText, 4096, "staticText");
                Length(component.FormatTemplate, 4096, "formatTemplate");
                Length(component.IconPath, 8192, "iconPath");
                Style(component.Style);
                Rules(component.Rules);
                Bands(component.Bands);
                Triggers(component.Triggers);
                foreach (var marker in Items(component.ZoneMarkers, "zoneMarkers"))
                {
                    Known<ZoneMarkerEdge>(marker.Edge, "zone marker edge");
                    Known<ZoneMarkerPlacement>(marker.MarkerPlacement, "zone marker placement");
                    Rules(marker.Rules);
                }
                // The visibility condition's depth starts again at 1. It is separate from the
                // component's nesting depth.
                Condition(component.VisibilityCondition, 1);
                Components(component.Children, depth + 1);
            }
        }

        /// <summary>
        /// Rules here and band entries in Bands share one cap of 2048.
        /// </summary>
        private void Rules(List<JsonConditionalRule> rules)
        {
            foreach (var rule in Items(rules, "rules"))
            {
                if (!_uncounted && ++_rules > 2048)
                {
                    TooComplex("rules");
                }
                Known<ComparisonOp>(rule.Operator, "rule operator");
            }
        }

        private void Bands(List<JsonConditionalRuleBand> bands)
        {
            foreach (var band in Items(bands, "bands"))
            {
                foreach (var rule in Items(Required(band.Entries, "entries"), "entries"))
                {
                    if (!_uncounted && ++_rules > 2048)
                    {
                        TooComplex("rules");
                    }
                    Known<ComparisonOp>(rule.Operator, "rule operator");
                }
            }
        }

        private void Triggers(List<JsonEventTrigger> triggers)
        {
            foreach (var trigger in Items(triggers, "triggers"))
            {
                if (!_uncounted && ++_triggers > 512)
                {
                    TooComplex("triggers");
                }
                // Every trigger must have an animation, and its type and easing may be empty or a
                // known name.
                var animation = Required(trigger.Animation, "animation");
                Known<AnimationType>(animation.Type, "animation type");
                Known<EasingType>(animation.Easing, "easing");
            }
        }

        private void Popups(List<JsonPopupDefinition> popups)
        {
            foreach (var popup in Items(popups, "popups"))
            {
                // A popup that matches a built-in exactly is still fully checked. Only its
                // components, conditions and triggers stop adding to the counters.
                if (IsUnchangedDefault(DashboardFeatureScan.DefaultPopups.Value, "popup:", popup.Id,
                        JsonSerializer.Serialize(popup, ContentJsonContext.Default.JsonPopupDefinition)))
                {
                    Uncounted(() => Popup(popup));
                    continue;
                }
                Popup(popup);
            }
        }

        private void Popup(JsonPopupDefinition popup)
        {
            Known<PopupType>(popup.PopupType, "popup type");
            Grid(popup.Grid);
            Known<OverlayPositionMode>(popup.PositionMode, "popup position mode");
            Known<OverlayAnchor>(popup.AnchorPoint, "popup anchor point");
            Known<PopupPriority>(popup.Priority, "popup priority");
            // A missing dismissBehavior is rejected, while an empty Behavior inside it passes.
            Known<DismissBehavior>(Required(popup.DismissBehavior, "dismissBehavior").Behavior, "dismiss behavior");
            Components(Required(popup.Components, "popup components"), 1);
            Trigger(popup.ShowTrigger);
        }

        private void Overlays(List<JsonOverlayDefinition> overlays)
        {
            foreach (var overlay in Items(overlays, "overlays"))
            {
                if (IsUnchangedDefault(DashboardFeatureScan.DefaultOverlays.Value, "overlay:", overlay.Id,
                        JsonSerializer.Serialize(overlay, ContentJsonContext.Default.JsonOverlayDefinition)))
                {
                    Uncounted(() => Overlay(overlay));
                    continue;
                }
                Overlay(overlay);
            }
        }

        private void Overlay(JsonOverlayDefinition overlay)
        {
            Known<OverlayType>(overlay.OverlayType, "overlay type");
            Grid(overlay.Grid);
            Known<OverlayPositionMode>(overlay.PositionMode, "overlay position mode");
            Known<OverlayAnchor>(overlay.AnchorPoint, "overlay anchor point");
            Known<DismissBehavior>(Required(overlay.DismissBehavior, "dismissBehavior").Behavior, "dismiss behavior");
            Components(Required(overlay.Components, "overlay components"), 1);
            Trigger(overlay.ShowTrigger);
        }

        /// <summary>
        /// A show trigger is optional. When present, its condition starts at depth 1.
        /// </summary>
        private void Trigger(JsonTriggerDefinition trigger)
        {
            if (trigger != null)
            {
                Known<TriggerType>(trigger.TriggerType, "trigger type");
                Condition(trigger.Condition, 1);
            }
        }

        /// <summary>
        /// Each node counts toward the cap of 4096 unless the walk is uncounted. The depth cap of
        /// 32 applies in every case, because the || is applied after the &amp;&amp; in this
        /// expression. "simple" nodes may not carry children, inner or logic, and "not" nodes must
        /// have inner. "compound" nodes have no extra rule here.
        /// </summary>
        private void Condition(JsonConditionExpression condition, int depth)
        {
            if (condition is null)
            {
                return;
            }
            if (!_uncounted && ++_conditionNodes > 4096 || depth > 32)
            {
                TooComplex("conditions");
            }
            if (string.IsNullOrEmpty(condition.Type))
            {
                Unknown("condition type", "(missing)");
            }
            else if (!ConditionTypes.Contains(condition.Type, StringComparer.OrdinalIgnoreCase))
            {
                Unknown("condition type", condition.Type);
            }
            // Runs after the type check, so here Type is known to be one of the three accepted
            // names.
            if (string.Equals(condition.Type, "simple", StringComparison.OrdinalIgnoreCase))
            {
                if (condition.Conditions != null)
                {
                    Unknown("simple condition", "conditions");
                }
                if (condition.Inner != null)
                {
                    Unknown("simple condition", "inner");
                }
                if (!string.IsNullOrEmpty(condition.Logic))
                {
                    Unknown("simple condition", "logic");
                }
            }
            Known<ComparisonOp>(condition.Operator, "condition operator");
            Known<LogicOp>(condition.Logic, "condition logic");
            // Child conditions and the inner condition are each one level deeper. Example:
            // not(compound(simple)) puts the simple node at depth 3.
            foreach (var child in Items(condition.Conditions, "conditions"))
            {
                Condition(child, depth + 1);
            }
            if (condition.Inner is null && string.Equals(condition.Type, "not", StringComparison.OrdinalIgnoreCase))
            {
                Unknown("condition inner", "(missing)");
            }
            Condition(condition.Inner, depth + 1);
        }
    }
}
