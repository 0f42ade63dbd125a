/*
 * Lints dashboard JSON documents against a fixed style vocabulary and reports findings as a list
 * of issues rather than stopping at the first one. Each document is resolved, parsed and walked in
 * two passes. The first pass, CollectStyleReferences, records every component that names a style
 * class through styleRef, along with its id, type, descendant types and surface. The second pass,
 * Traverse, sends styles, pods, customTemplates, freeformComponents and components to dedicated
 * linters, which share one issue list and build "$"-rooted locations such as
 * "$.pods[0].components[2].style.fontSize". Whether a key is supported is decided from several
 * tables: the known keys, per-renderer keys, the keys allowed on each surface, and the keys that
 * do not cascade.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Core.Dashboard.Validation;

/// <summary>
/// Checks loader-supported dashboard document vocabulary without using a renderer.
/// </summary>
public static class DashboardDocumentLinter
{
    /// <summary>
    /// The complete style vocabulary. Lookups are ordinal and case-sensitive, so "FontSize" inside
    /// a style object is reported as UnknownStyleKey, while IsKnownStyleKeyName can still match it
    /// after lower-casing its first letter.
    /// </summary>
    private static readonly FrozenSet<string> KnownStyleKeys = StyleKeys(
        "backgroundColor","foregroundColor","textColor","accentColor","labelColor","borderColor",
        "fontSize","fontSizeMode","fontWeight","isBold","tabularNums","isLabel","fontFamily","fontRenderMode","svgFontId",
        "horizontalAlignment","verticalAlignment","padding","paddingTop","paddingBottom","paddingLeft","paddingRight",
        "marginTop","marginBottom","marginLeft","marginRight","borderThickness","cornerRadius",
        "cornerRadiusTopLeft","cornerRadiusTopRight","cornerRadiusBottomLeft","cornerRadiusBottomRight","opacity",
        "backgroundGradientStart","backgroundGradientEnd","backgroundGradientAngle","backgroundImageKey",
        "borderGradientStart","borderGradientEnd","borderGradientAngle","showHeaderBar","headerBackgroundColor",
        "headerForegroundColor","headerHeight","barFillColor","barBackgroundColor","markerColor","barHeight",
        "barCornerRadius","markerThickness","traceStrokeWidth","gaugeStartAngle","gaugeSweepAngle","gaugeThickness",
        "iconSize","iconMap","iconPathOverride","separatorThickness","buttonBorderColor",
        "buttonCornerRadius","sliderThumbColor","sliderThumbSize","blendMode","shadow","glow","gearPaths","showLabel",
        "customLabel","decimalPlaces","showUnit");

    /// <summary>
    /// Keys whose values HasInvalidComponentLength checks. They may be null, a finite number, or a
    /// string that JsonComponentLengthParser accepts as a percentage.
    /// </summary>
    private static readonly FrozenSet<string> ComponentLengthStyleKeys = StyleKeys("fontSize","marginTop","marginBottom","marginLeft","marginRight");

    /// <summary>
    /// On the component-tree surface these keys are accepted whatever the component type, and this
    /// is checked before any renderer table is consulted.
    /// </summary>
    private static readonly FrozenSet<string> TreeStyleKeys = StyleKeys(
        "padding","paddingTop","paddingBottom","paddingLeft","paddingRight",
        "marginTop","marginBottom","marginLeft","marginRight","horizontalAlignment","verticalAlignment",
        "blendMode","shadow","glow");

    /// <summary>
    /// In a pod componentStyle or a template defaultStyle, these keys are accepted even when no
    /// descendant renderer lists them. Padding and margin keys are not in this set, and no renderer
    /// table lists them either, so an inherited style that sets them is reported as unsupported.
    /// </summary>
    private static readonly FrozenSet<string> CascadedTreeStyleKeys = StyleKeys(
        "horizontalAlignment","verticalAlignment","blendMode","shadow","glow");

    /// <summary>
    /// On the freeform surface these keys are accepted whatever the component type.
    /// </summary>
    private static readonly FrozenSet<string> FreeformStyleKeys = StyleKeys(
        "backgroundColor","cornerRadius","opacity");

    /// <summary>
    /// These keys are never accepted because a descendant supports them. Inherited styles reject
    /// all of them. A Container accepts one only if the Container table lists it, so iconMap on a
    /// Container is rejected even when an Icon is among its children.
    /// </summary>
    private static readonly FrozenSet<string> NonCascadedStyleKeys = StyleKeys(
        "iconMap","cornerRadiusTopLeft","cornerRadiusTopRight","cornerRadiusBottomLeft","cornerRadiusBottomRight");

    /// <summary>
    /// These keys are rejected outright on the freeform surface, even when a renderer table lists
    /// them, as Text does for customLabel.
    /// </summary>
    private static readonly FrozenSet<string> ComponentTreeOnlyStyleKeys = StyleKeys(
        "iconMap","iconPathOverride","customLabel");

    /// <summary>
    /// The keys each renderer accepts, keyed by component type. A component whose type has no
    /// entry, or whose type is missing or unparseable, can use only the keys its surface allows.
    /// </summary>
    private static readonly FrozenDictionary<ComponentType, FrozenSet<string>> RendererStyleKeys = new Dictionary<ComponentType, FrozenSet<string>>
    {
        [ComponentType.Text] = StyleKeys("backgroundColor","foregroundColor","textColor","labelColor","borderColor","borderThickness",
            "cornerRadius","fontSize","fontSizeMode","fontWeight","isBold","tabularNums","isLabel","fontFamily",
            "fontRenderMode","svgFontId","opacity","showUnit",
            "customLabel","backgroundGradientStart","backgroundGradientEnd","backgroundGradientAngle","borderGradientStart",
            "borderGradientEnd","borderGradientAngle"),
        [ComponentType.StackedText] = StyleKeys("foregroundColor","labelColor","fontSize","fontWeight","isBold","isLabel","fontFamily","customLabel"),
        [ComponentType.Bar] = StyleKeys("barFillColor","barBackgroundColor","markerColor","barHeight","barCornerRadius","markerThickness",
            "fontFamily","opacity","backgroundGradientStart","backgroundGradientEnd","backgroundGradientAngle"),
        [ComponentType.Trace] = StyleKeys("accentColor","opacity","traceStrokeWidth"),
        [ComponentType.Separator] = StyleKeys("labelColor"),
        [ComponentType.Icon] = StyleKeys("accentColor","labelColor","isLabel","iconMap","iconPathOverride"),
        [ComponentType.Shape] = StyleKeys("accentColor","borderColor","borderThickness","cornerRadius","opacity",
            "cornerRadiusTopLeft","cornerRadiusTopRight","cornerRadiusBottomRight","cornerRadiusBottomLeft",
            "backgroundGradientStart","backgroundGradientEnd","backgroundGradientAngle","borderGradientStart",
            "borderGradientEnd","borderGradientAngle","iconPathOverride"),
        [ComponentType.Gauge] = StyleKeys("barFillColor","barBackgroundColor","markerColor"),
        [ComponentType.RadialBar] = StyleKeys("barFillColor","barBackgroundColor","foregroundColor","fontSize","fontWeight","isBold","fontFamily","customLabel"),
        [ComponentType.ProgressRing] = StyleKeys("barFillColor","barBackgroundColor"),
        [ComponentType.Image] = StyleKeys("opacity"),
        [ComponentType.Button] = StyleKeys("backgroundColor","foregroundColor","accentColor","borderColor","borderThickness","cornerRadius",
            "cornerRadiusTopLeft","cornerRadiusTopRight","cornerRadiusBottomRight","cornerRadiusBottomLeft","fontSize","fontWeight","isBold",
            "fontFamily","opacity","backgroundGradientStart","backgroundGradientEnd","backgroundGradientAngle",
            "borderGradientStart","borderGradientEnd","borderGradientAngle","buttonBorderColor",
            "customLabel"),
        [ComponentType.Slider] = StyleKeys("barFillColor","barBackgroundColor","accentColor","borderColor","labelColor","fontSize","fontFamily",
            "sliderThumbColor","customLabel"),
        [ComponentType.Container] = StyleKeys("backgroundColor","foregroundColor","accentColor","borderColor","borderThickness","cornerRadius",
            "opacity","cornerRadiusTopLeft","cornerRadiusTopRight","cornerRadiusBottomRight","cornerRadiusBottomLeft","backgroundGradientStart",
            "backgroundGradientEnd","backgroundGradientAngle","borderGradientStart","borderGradientEnd",
            "borderGradientAngle","showHeaderBar","headerBackgroundColor","headerForegroundColor",
            "headerHeight","fontSize","customLabel"),
    }.ToFrozenDictionary();

    /// <summary>
    /// Maps a rule's PascalCase targetStyleProperty to the style key used for support checks.
    /// IsBold and FontWeight both map to fontWeight, so an IsBold rule is judged by whether
    /// fontWeight is supported. Any target other than Visibility that is missing here is reported.
    /// </summary>
    private static readonly FrozenDictionary<string, string> RuleTargetStyleKeys = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["BackgroundColor"] = "backgroundColor",
        ["ForegroundColor"] = "foregroundColor",
        ["TextColor"] = "textColor",
        ["AccentColor"] = "accentColor",
        ["LabelColor"] = "labelColor",
        ["BorderColor"] = "borderColor",
        ["BarFillColor"] = "barFillColor",
        ["BackgroundGradientStart"] = "backgroundGradientStart",
        ["BackgroundGradientEnd"] = "backgroundGradientEnd",
        ["BorderGradientStart"] = "borderGradientStart",
        ["BorderGradientEnd"] = "borderGradientEnd",
        ["HeaderBackgroundColor"] = "headerBackgroundColor",
        ["HeaderForegroundColor"] = "headerForegroundColor",
        ["BarBackgroundColor"] = "barBackgroundColor",
        ["MarkerColor"] = "markerColor",
        ["ButtonBorderColor"] = "buttonBorderColor",
        ["SliderThumbColor"] = "sliderThumbColor",
        ["FontSize"] = "fontSize",
        ["Opacity"] = "opacity",
        ["FontWeight"] = "fontWeight",
        ["IsBold"] = "fontWeight",
        ["IconPath"] = "iconPathOverride",
        ["CustomLabel"] = "customLabel",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Takes either a path or raw JSON. If the string names an existing file, that file's text is
    /// linted; otherwise the string itself is parsed. A path to a missing file therefore reaches
    /// JsonDocument.Parse as text and fails there with a JsonException.
    /// </summary>
    public static IReadOnlyList<DashboardDocumentLintIssue> Lint(string documentOrPath)
    {
        return LintDocument(File.Exists(documentOrPath) ? File.ReadAllText(documentOrPath) : documentOrPath);
    }

    /// <summary>
    /// Reads only the top-level *.dashboard.json files of the folder, because EnumerateFiles
    /// without a search option does not recurse.
    /// </summary>
    public static IReadOnlyList<DashboardDocumentLintIssue> LintFolder(string folderPath)
    {
        // Every file is read into memory before resolution, so ResolveAllDocuments receives the
        // whole set in one call.
        List<string> documents = Directory.EnumerateFiles(folderPath, "*.dashboard.json")
            .Select(File.ReadAllText)
            .ToList();
        List<DashboardDocumentLintIssue> issues = new();
        // Issues from each resolved document are appended in the order the resolver returns
        // documents. Locations are relative to their own document, so entries from different files
        // can have the same path.
        foreach (string document in DashboardLayoutDocumentResolver.ResolveAllDocuments(documents))
        {
            issues.AddRange(LintDocument(document));
        }

        return issues;
    }

    /// <summary>
    /// Template references are resolved before parsing, so the lint sees the expanded text. Invalid
    /// JSON throws instead of producing issues.
    /// </summary>
    private static IReadOnlyList<DashboardDocumentLintIssue> LintDocument(string document)
    {
        // Template references are replaced first because the walk that follows works only on the
        // resolved JSON.
        string resolved = DashboardTemplateReferenceResolver.Resolve(document);
        using JsonDocument doc = JsonDocument.Parse(resolved);
        List<DashboardDocumentLintIssue> issues = new();
        List<StyleReference> styleReferences = new();
        // References have to be known before Traverse runs, because a "styles" object can come
        // before the components that name its classes.
        CollectStyleReferences(doc.RootElement, styleReferences);
        // Issues hold only strings, so none of them refers to the JsonDocument that is disposed
        // when this method returns.
        Traverse(doc.RootElement, issues, "$", styleReferences);
        return issues;
    }

    /// <summary>
    /// Matches either retired key regardless of case, so "FormatString" counts as well. Callers
    /// report a match as UnknownStyleKey.
    /// </summary>
    internal static bool IsRetiredFormatStringKey(string key)
    {
        return string.Equals(key, "customFormatString", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "formatString", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A generic walk that finds the special property names at any depth. A matched subtree goes to
    /// its own linter and is not walked here again. The value must have the expected kind: "pods":
    /// {} is not an array, so it falls through to plain recursion.
    /// </summary>
    private static void Traverse(
        JsonElement element,
        List<DashboardDocumentLintIssue> issues,
        string path,
        IReadOnlyList<StyleReference> styleReferences)
    {
        switch (element.ValueKind)
        {
            // NameEquals compares exactly, so "Styles" or "Components" are treated as ordinary
            // properties.
            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    string childPath = path + "." + property.Name;
                    if (property.NameEquals("styles") && property.Value.ValueKind == JsonValueKind.Object)
                    {
                        LintStyleClasses(property.Value, issues, childPath, styleReferences);
                        continue;
                    }
                    if (property.NameEquals("pods") && property.Value.ValueKind == JsonValueKind.Array)
                    {
                        LintPods(property.Value, issues, childPath);
                        continue;
                    }
                    if (property.NameEquals("customTemplates") && property.Value.ValueKind == JsonValueKind.Array)
                    {
                        LintTemplates(property.Value, issues, childPath);
                        continue;
                    }
                    if (property.NameEquals("freeformComponents") && property.Value.ValueKind == JsonValueKind.Array)
                    {
                        LintComponents(property.Value, issues, childPath, StyleSurface.Freeform);
                        continue;
                    }
                    if (property.NameEquals("components") && property.Value.ValueKind == JsonValueKind.Array)
                    {
                        LintComponents(property.Value, issues, childPath, StyleSurface.ComponentTree);
                        continue;
                    }
                    // Any other property is descended into, which is how pods and templates nested
                    // inside layout objects are still reached.
                    Traverse(property.Value, issues, childPath, styleReferences);
                }
                break;
            // Array items add an index suffix to the path, for example "$.layout[3]".
            case JsonValueKind.Array:
                for (int i = 0; i < element.GetArrayLength(); i++)
                {
                    Traverse(element[i], issues, $"{path}[{i}]", styleReferences);
                }
                break;
        }
    }

    /// <summary>
    /// Retired format keys and length values are checked once for each class whether or not
    /// anything uses it. The full key check then runs once per referencing component, with both
    /// skip flags set so those two findings are not repeated. A class that nothing references gets
    /// only the first two checks. A class used by three components can report the same unsupported
    /// key three times, each time tagged with a different component id.
    /// </summary>
    private static void LintStyleClasses(
        JsonElement styles,
        List<DashboardDocumentLintIssue> issues,
        string path,
        IReadOnlyList<StyleReference> styleReferences)
    {
        foreach (JsonProperty property in styles.EnumerateObject())
        {
            // A class whose value is not an object is ignored without an issue.
            if (property.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string stylePath = path + "." + property.Name;
            // These two checks report issues tagged with the class name, because they do not
            // depend on which component uses the class.
            LintRetiredStyleFormatKeys(property.Value, property.Name, issues, stylePath);
            LintComponentLengthValues(property.Value, property.Name, issues, stylePath);
            foreach (StyleReference reference in styleReferences)
            {
                // Class names are matched exactly and case-sensitively. A misspelled styleRef
                // produces no issue here.
                if (string.Equals(reference.Name, property.Name, StringComparison.Ordinal))
                {
                    LintStyle(
                        property.Value,
                        reference.ComponentId,
                        reference.ComponentType,
                        reference.ComponentTypes,
                        reference.Surface,
                        issues,
                        stylePath,
                        skipRetiredFormatKeys: true,
                        skipComponentLengthValidation: true);
                }
            }
        }
    }

    /// <summary>
    /// Follows the same dispatch as Traverse for component arrays, but reaches pods and templates
    /// through plain recursion. Because of that, the collected references are document-wide and not
    /// limited to a single pod.
    /// </summary>
    private static void CollectStyleReferences(JsonElement element, List<StyleReference> styleReferences)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    // Only entries directly inside freeformComponents are marked Freeform. All
                    // nested children are recorded as ComponentTree.
                    if (property.NameEquals("freeformComponents")
                        && property.Value.ValueKind == JsonValueKind.Array)
                    {
                        CollectComponentStyleReferences(
                            property.Value, styleReferences, StyleSurface.Freeform);
                        continue;
                    }
                    if (property.NameEquals("components")
                        && property.Value.ValueKind == JsonValueKind.Array)
                    {
                        CollectComponentStyleReferences(
                            property.Value, styleReferences, StyleSurface.ComponentTree);
                        continue;
                    }
                    CollectStyleReferences(property.Value, styleReferences);
                }
                break;
            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                {
                    CollectStyleReferences(item, styleReferences);
                }
                break;
        }
    }

    /// <summary>
    /// Records one reference for each component with a non-empty string styleRef. A component
    /// without an id gets the literal fallback "component", whereas LintComponents falls back to
    /// the item path. The type set comes from GetComponentTypes, which follows "children".
    /// </summary>
    private static void CollectComponentStyleReferences(
        JsonElement components,
        List<StyleReference> styleReferences,
        StyleSurface surface)
    {
        foreach (JsonElement component in components.EnumerateArray())
        {
            if (component.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // A missing, non-string or empty styleRef adds nothing.
            if (component.TryGetProperty("styleRef", out JsonElement refElement)
                && refElement.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(refElement.GetString()))
            {
                styleReferences.Add(new StyleReference(
                    refElement.GetString()!,
                    GetIdentifier(component, "id", "component"),
                    GetComponentType(component),
                    GetComponentTypes(component),
                    surface));
            }
            // Children are always on the component-tree surface, even under a freeform component.
            if (component.TryGetProperty("children", out JsonElement children)
                && children.ValueKind == JsonValueKind.Array)
            {
                CollectComponentStyleReferences(children, styleReferences, StyleSurface.ComponentTree);
            }
        }
    }

    /// <summary>
    /// Lints each object pod and skips anything else. Support is judged against the types found in
    /// the pod's "components" tree. Pod rules and bands are run with validateRenderer false, so
    /// only their target names and theme tokens are checked and renderer support is not.
    /// </summary>
    private static void LintPods(JsonElement pods, List<DashboardDocumentLintIssue> issues, string path)
    {
        for (int i = 0; i < pods.GetArrayLength(); i++)
        {
            JsonElement pod = pods[i];
            if (pod.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string itemPath = $"{path}[{i}]";
            // A pod without a string podId is identified by its item path, for example
            // "$.pods[1]".
            string podId = GetIdentifier(pod, "podId", itemPath);
            // Gathers every component type under the pod, however deep, which is what
            // inherited-style support is checked against.
            FrozenSet<ComponentType> podComponentTypes = GetComponentTypes(pod, "components");
            if (pod.TryGetProperty("componentStyle", out JsonElement componentStyle) && componentStyle.ValueKind == JsonValueKind.Object)
            {
                LintInheritedStyle(componentStyle, podId, podComponentTypes, issues, itemPath + ".componentStyle");
            }
            if (pod.TryGetProperty("styleOverrides", out JsonElement styleOverrides) && styleOverrides.ValueKind == JsonValueKind.Object)
            {
                LintLegacyPodStyle(styleOverrides, podId, issues, itemPath + ".styleOverrides");
            }
            // These rules are checked with validateRenderer false, unlike template defaultRules,
            // which keep the default of true.
            if (pod.TryGetProperty("rules", out JsonElement rules) && rules.ValueKind == JsonValueKind.Array)
            {
                LintRules(rules, podId, podComponentTypes, issues, itemPath + ".rules", validateRenderer: false, StyleSurface.ComponentTree);
            }
            if (pod.TryGetProperty("bands", out JsonElement bands) && bands.ValueKind == JsonValueKind.Array)
            {
                LintRuleBands(bands, podId, podComponentTypes, issues, itemPath + ".bands", validateRenderer: false, StyleSurface.ComponentTree);
            }
            if (pod.TryGetProperty("components", out JsonElement components) && components.ValueKind == JsonValueKind.Array)
            {
                LintComponents(components, issues, itemPath + ".components", StyleSurface.ComponentTree);
                // Cycle-binding counts are compared only within pod component trees. Template and
                // freeform components are not compared.
                LintComponentCycleBindings(components, issues, itemPath + ".components");
            }
        }
    }

    /// <summary>
    /// Every component in the pod's tree that has a cycleBindings array, nested ones included, must
    /// have the same array length as the first one found in depth-first order. For counts 3, 3, 2,
    /// one issue is raised at the third component. For 2, 3, 3, both of the later ones are flagged,
    /// because the first count is the reference.
    /// </summary>
    private static void LintComponentCycleBindings(JsonElement components, List<DashboardDocumentLintIssue> issues, string path)
    {
        List<ComponentCycleBindings> cycleBindings = new();
        CollectComponentCycleBindings(components, cycleBindings, path);
        // With zero or one binding array there is nothing to compare.
        if (cycleBindings.Count < 2)
        {
            return;
        }

        // The first collected entry sets the expected count, so it is never reported itself.
        int expectedCount = cycleBindings[0].Count;
        foreach (ComponentCycleBindings binding in cycleBindings.Skip(1))
        {
            if (binding.Count != expectedCount)
            {
                AddIssue(binding.ComponentId, "cycleBindings", DashboardDocumentLintIssueKind.MismatchedCycleBindingCount, binding.Location, issues);
            }
        }
    }

    /// <summary>
    /// A pre-order walk: each component is recorded before its children, which fixes which count
    /// becomes the reference.
    /// </summary>
    private static void CollectComponentCycleBindings(JsonElement components, List<ComponentCycleBindings> cycleBindings, string path)
    {
        for (int i = 0; i < components.GetArrayLength(); i++)
        {
            JsonElement component = components[i];
            if (component.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string itemPath = $"{path}[{i}]";
            if (component.TryGetProperty("cycleBindings", out JsonElement bindings) && bindings.ValueKind == JsonValueKind.Array)
            {
                cycleBindings.Add(new ComponentCycleBindings(GetIdentifier(component, "id", itemPath), bindings.GetArrayLength(), itemPath + ".cycleBindings"));
            }
            // Components without cycleBindings are skipped, but their children are still searched.
            if (component.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array)
            {
                CollectComponentCycleBindings(children, cycleBindings, itemPath + ".children");
            }
        }
    }

    /// <summary>
    /// Only retired format keys are reported in legacy styleOverrides. Every other key there passes
    /// without a vocabulary or support check.
    /// </summary>
    private static void LintLegacyPodStyle(JsonElement styleOverrides, string podId, List<DashboardDocumentLintIssue> issues, string path)
    {
        foreach (JsonProperty property in styleOverrides.EnumerateObject())
        {
            if (IsRetiredFormatStringKey(property.Name))
            {
                AddIssue(podId, property.Name, DashboardDocumentLintIssueKind.UnknownStyleKey, path + "." + property.Name, issues);
            }
        }
    }

    /// <summary>
    /// Issues are tagged with the style class name in place of a component id.
    /// </summary>
    private static void LintRetiredStyleFormatKeys(JsonElement style, string styleName, List<DashboardDocumentLintIssue> issues, string path)
    {
        foreach (JsonProperty property in style.EnumerateObject())
        {
            if (IsRetiredFormatStringKey(property.Name))
            {
                AddIssue(styleName, property.Name, DashboardDocumentLintIssueKind.UnknownStyleKey, path + "." + property.Name, issues);
            }
        }
    }

    /// <summary>
    /// Lints each template's defaultStyle as an inherited style and its defaultRules with full
    /// renderer support checking, then lints its components as a component tree. Template bands and
    /// cycle bindings are not examined.
    /// </summary>
    private static void LintTemplates(JsonElement templates, List<DashboardDocumentLintIssue> issues, string path)
    {
        for (int i = 0; i < templates.GetArrayLength(); i++)
        {
            JsonElement template = templates[i];
            if (template.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string itemPath = $"{path}[{i}]";
            string templateId = GetIdentifier(template, "templateId", itemPath);
            FrozenSet<ComponentType> templateComponentTypes = GetComponentTypes(template, "components");
            if (template.TryGetProperty("defaultStyle", out JsonElement defaultStyle) && defaultStyle.ValueKind == JsonValueKind.Object)
            {
                LintInheritedStyle(defaultStyle, templateId, templateComponentTypes, issues, itemPath + ".defaultStyle");
            }
            // Default arguments apply here: validateRenderer true on the ComponentTree surface.
            if (template.TryGetProperty("defaultRules", out JsonElement defaultRules) && defaultRules.ValueKind == JsonValueKind.Array)
            {
                LintRules(defaultRules, templateId, templateComponentTypes, issues, itemPath + ".defaultRules");
            }
            if (template.TryGetProperty("components", out JsonElement components) && components.ValueKind == JsonValueKind.Array)
            {
                LintComponents(components, issues, itemPath + ".components", StyleSurface.ComponentTree);
            }
        }
    }

    /// <summary>
    /// The surface given applies only to this level. Recursion into children always passes
    /// ComponentTree. A component without a string id is identified by its item path.
    /// </summary>
    private static void LintComponents(
        JsonElement components,
        List<DashboardDocumentLintIssue> issues,
        string path,
        StyleSurface surface)
    {
        for (int i = 0; i < components.GetArrayLength(); i++)
        {
            JsonElement component = components[i];
            if (component.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string itemPath = $"{path}[{i}]";
            string componentId = GetIdentifier(component, "id", itemPath);
            // Null when the type is missing, not a string, or not a ComponentType name.
            ComponentType? componentType = GetComponentType(component);
            // Contains the component's own type plus every type among its descendants. Rules and
            // bands check against this set, not against the single type.
            FrozenSet<ComponentType> componentTypes = GetComponentTypes(component);
            // A Trace that has both history keys is flagged whatever their values are, even null.
            // The issue key joins both names and the location is the component itself.
            if (componentType == ComponentType.Trace
                && component.TryGetProperty("historySamples", out _)
                && component.TryGetProperty("historySeconds", out _))
            {
                AddIssue(componentId, "historySamples,historySeconds", DashboardDocumentLintIssueKind.InvalidComponentConfiguration, itemPath, issues);
            }
            if (component.TryGetProperty("style", out JsonElement style) && style.ValueKind == JsonValueKind.Object)
            {
                LintStyle(style, componentId, componentType, componentTypes, surface, issues, itemPath + ".style");
            }
            if (component.TryGetProperty("rules", out JsonElement rules) && rules.ValueKind == JsonValueKind.Array)
            {
                LintRules(rules, componentId, componentTypes, issues, itemPath + ".rules",
                    validateRenderer: true, surface);
            }
            if (component.TryGetProperty("bands", out JsonElement bands) && bands.ValueKind == JsonValueKind.Array)
            {
                LintRuleBands(bands, componentId, componentTypes, issues, itemPath + ".bands",
                    validateRenderer: true, surface);
            }
            // Nested children are linted the same way, with paths such as
            // "$.components[0].children[1]".
            if (component.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array)
            {
                LintComponents(children, issues, itemPath + ".children", StyleSurface.ComponentTree);
            }
        }
    }

    /// <summary>
    /// The checks are chained, so each key gets at most one issue, in this priority: unknown,
    /// invalid length value, unsupported, bad theme token. For example, fontSize "abc" on a Trace
    /// is reported only as InvalidStyleValue, not also as unsupported.
    /// </summary>
    private static void LintStyle(
        JsonElement style,
        string componentId,
        ComponentType? componentType,
        FrozenSet<ComponentType> componentTypes,
        StyleSurface surface,
        List<DashboardDocumentLintIssue> issues,
        string path,
        bool skipRetiredFormatKeys = false,
        bool skipComponentLengthValidation = false)
    {
        foreach (JsonProperty property in style.EnumerateObject())
        {
            // Retired format keys are not in KnownStyleKeys. For a style class they were already
            // reported, so they are skipped here; on an inline style they fall into the unknown
            // branch below.
            if (skipRetiredFormatKeys && IsRetiredFormatStringKey(property.Name))
            {
                continue;
            }
            string propertyPath = path + "." + property.Name;
            if (!KnownStyleKeys.Contains(property.Name))
            {
                AddIssue(componentId, property.Name, DashboardDocumentLintIssueKind.UnknownStyleKey, propertyPath, issues);
            }
            else if (!skipComponentLengthValidation && HasInvalidComponentLength(property))
            {
                // Skipped for style classes, whose length values LintComponentLengthValues already
                // checked once per class.
                AddIssue(componentId, property.Name, DashboardDocumentLintIssueKind.InvalidStyleValue, propertyPath, issues);
            }
            else if (!IsComponentStyleSupported(property.Name, componentType, componentTypes, surface))
            {
                // The decision depends on the component's own type, its surface and, for
                // Containers only, its descendants.
                AddIssue(componentId, property.Name, DashboardDocumentLintIssueKind.UnsupportedStyleKey, propertyPath, issues);
            }
            else if (IsColorStyleKey(property.Name))
            {
                // Only keys that DashboardThemeColorTokens treats as colors have their "@" tokens
                // validated. The return value is not used here.
                LintThemeColorToken(property.Value, componentId, propertyPath, issues);
            }
        }
    }

    /// <summary>
    /// Follows the same priority chain as LintStyle, but support is judged by
    /// IsInheritedStyleSupported against the types of every component the style cascades to. Here
    /// the id is a pod or template id.
    /// </summary>
    private static void LintInheritedStyle(
        JsonElement style,
        string componentId,
        FrozenSet<ComponentType> componentTypes,
        List<DashboardDocumentLintIssue> issues,
        string path)
    {
        foreach (JsonProperty property in style.EnumerateObject())
        {
            string propertyPath = path + "." + property.Name;
            if (!KnownStyleKeys.Contains(property.Name))
            {
                AddIssue(componentId, property.Name, DashboardDocumentLintIssueKind.UnknownStyleKey, propertyPath, issues);
            }
            else if (HasInvalidComponentLength(property))
            {
                AddIssue(componentId, property.Name, DashboardDocumentLintIssueKind.InvalidStyleValue, propertyPath, issues);
            }
            else if (!IsInheritedStyleSupported(property.Name, componentTypes))
            {
                AddIssue(componentId, property.Name, DashboardDocumentLintIssueKind.UnsupportedStyleKey, propertyPath, issues);
            }
            else if (IsColorStyleKey(property.Name))
            {
                LintThemeColorToken(property.Value, componentId, propertyPath, issues);
            }
        }
    }

    /// <summary>
    /// Only object rules with a string targetStyleProperty are examined; all others are skipped
    /// silently. Issues use the PascalCase target name as their key. A "@" targetValue on a mapped
    /// target is checked before renderer support, and if it already produced an issue the support
    /// check is skipped so the rule gets only one issue.
    /// </summary>
    private static void LintRules(
        JsonElement rules,
        string componentId,
        FrozenSet<ComponentType> componentTypes,
        List<DashboardDocumentLintIssue> issues,
        string path,
        bool validateRenderer = true,
        StyleSurface surface = StyleSurface.ComponentTree)
    {
        for (int i = 0; i < rules.GetArrayLength(); i++)
        {
            JsonElement rule = rules[i];
            if (rule.ValueKind == JsonValueKind.Object
                && rule.TryGetProperty("targetStyleProperty", out JsonElement target)
                && target.ValueKind == JsonValueKind.String)
            {
                string propertyName = target.GetString() ?? string.Empty;
                string rulePath = $"{path}[{i}].targetStyleProperty";
                // Visibility is not in RuleTargetStyleKeys and is never checked for support. Only
                // its targetValue goes through the theme-token check.
                if (propertyName == "Visibility")
                {
                    if (rule.TryGetProperty("targetValue", out JsonElement targetValue))
                    {
                        LintConditionalThemeColorToken(targetValue, componentId, propertyName, $"{path}[{i}].targetValue", issues);
                    }
                }
                else if (RuleTargetStyleKeys.TryGetValue(propertyName, out string? styleKey))
                {
                    // LintConditionalThemeColorToken returns true only when it added an issue. A
                    // valid token returns false and so still goes on to the support check.
                    if (rule.TryGetProperty("targetValue", out JsonElement targetValue)
                        && LintConditionalThemeColorToken(targetValue, componentId, propertyName, $"{path}[{i}].targetValue", issues))
                    {
                        continue;
                    }
                    // Checked against the set of own and descendant types. A rule targeting
                    // BarFillColor therefore passes on a component that has a Bar anywhere beneath
                    // it.
                    if (validateRenderer && !IsStyleSupported(styleKey, componentTypes, surface))
                    {
                        AddIssue(componentId, propertyName, DashboardDocumentLintIssueKind.UnsupportedStyleKey, rulePath, issues);
                    }
                }
                else
                {
                    // A PascalCase name whose lower-camel form is a known key, such as "Padding",
                    // is a real style key that rules cannot target, so it is reported as
                    // unsupported. "fontSize" with a lowercase first letter, or any unrecognized
                    // name, is reported as unknown.
                    var kind = IsKnownStyleKeyName(propertyName)
                        ? DashboardDocumentLintIssueKind.UnsupportedStyleKey
                        : DashboardDocumentLintIssueKind.UnknownStyleKey;
                    AddIssue(componentId, propertyName, kind, rulePath, issues);
                }
            }
        }
    }

    /// <summary>
    /// Works like LintRules, except that theme tokens are read from every entry in the band's
    /// entries array rather than from one targetValue. For unmapped targets other than Visibility,
    /// the entries are not examined.
    /// </summary>
    private static void LintRuleBands(
        JsonElement bands,
        string componentId,
        FrozenSet<ComponentType> componentTypes,
        List<DashboardDocumentLintIssue> issues,
        string path,
        bool validateRenderer = true,
        StyleSurface surface = StyleSurface.ComponentTree)
    {
        for (int i = 0; i < bands.GetArrayLength(); i++)
        {
            JsonElement band = bands[i];
            if (band.ValueKind == JsonValueKind.Object
                && band.TryGetProperty("targetStyleProperty", out JsonElement target)
                && target.ValueKind == JsonValueKind.String)
            {
                string propertyName = target.GetString() ?? string.Empty;
                string rulePath = $"{path}[{i}].targetStyleProperty";
                // For Visibility, the entry values are checked for theme tokens and the result is
                // ignored, since no support check follows.
                if (propertyName == "Visibility")
                {
                    LintRuleBandEntryThemeTokens(band, componentId, propertyName, path, i, issues);
                }
                else if (!RuleTargetStyleKeys.TryGetValue(propertyName, out string? styleKey))
                {
                    var kind = IsKnownStyleKeyName(propertyName)
                        ? DashboardDocumentLintIssueKind.UnsupportedStyleKey
                        : DashboardDocumentLintIssueKind.UnknownStyleKey;
                    AddIssue(componentId, propertyName, kind, rulePath, issues);
                }
                else if (!LintRuleBandEntryThemeTokens(band, componentId, propertyName, path, i, issues)
                    && validateRenderer && !IsStyleSupported(styleKey, componentTypes, surface))
                {
                    // This is reached only when no entry reported a token issue, so a band never
                    // gets both kinds of issue.
                    AddIssue(componentId, propertyName, DashboardDocumentLintIssueKind.UnsupportedStyleKey, rulePath, issues);
                }
            }
        }
    }

    /// <summary>
    /// Checks every entry instead of stopping at the first problem, so several bad entries each
    /// produce an issue. The method returns true if any of them did. Locations look like
    /// "$.pods[0].bands[1].entries[2].targetValue".
    /// </summary>
    private static bool LintRuleBandEntryThemeTokens(
        JsonElement band,
        string componentId,
        string targetStyleProperty,
        string path,
        int bandIndex,
        List<DashboardDocumentLintIssue> issues)
    {
        // A band with no entries array contributes nothing, and the support check then decides.
        if (!band.TryGetProperty("entries", out JsonElement entries) || entries.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        bool hasThemeColorToken = false;
        for (int i = 0; i < entries.GetArrayLength(); i++)
        {
            JsonElement entry = entries[i];
            if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("targetValue", out JsonElement targetValue))
            {
                // |= keeps any earlier true result while the remaining entries are still checked.
                hasThemeColorToken |= LintConditionalThemeColorToken(targetValue, componentId, targetStyleProperty, $"{path}[{bandIndex}].entries[{i}].targetValue", issues);
            }
        }
        return hasThemeColorToken;
    }

    /// <summary>
    /// Support check for rule and band targets. Unlike IsComponentStyleSupported, it does not
    /// consider a single component type and applies no NonCascadedStyleKeys exclusion. A
    /// type-independent surface key passes; otherwise any type in the set may support the key.
    /// </summary>
    private static bool IsStyleSupported(string key, FrozenSet<ComponentType> componentTypes, StyleSurface surface)
    {
        // A CustomLabel rule on a freeform Text is therefore rejected, even though the Text table
        // lists customLabel.
        if (surface == StyleSurface.Freeform && ComponentTreeOnlyStyleKeys.Contains(key))
        {
            return false;
        }
        // && binds tighter than ||, so each surface is paired only with its own set.
        if (surface == StyleSurface.ComponentTree && TreeStyleKeys.Contains(key)
            || surface == StyleSurface.Freeform && FreeformStyleKeys.Contains(key))
        {
            return true;
        }
        return IsRendererStyleSupported(key, componentTypes);
    }

    /// <summary>
    /// Support check for inline and class styles. The surface rules come first, then the
    /// component's own renderer table. Only a Container falls back to its descendants. For example,
    /// a Container with a Bar child may set barHeight, but a Text may not, and a component with no
    /// recognized type may use only surface keys.
    /// </summary>
    private static bool IsComponentStyleSupported(
        string key,
        ComponentType? componentType,
        FrozenSet<ComponentType> componentTypes,
        StyleSurface surface)
    {
        if (surface == StyleSurface.Freeform && ComponentTreeOnlyStyleKeys.Contains(key))
        {
            return false;
        }
        if (surface == StyleSurface.ComponentTree && TreeStyleKeys.Contains(key)
            || surface == StyleSurface.Freeform && FreeformStyleKeys.Contains(key))
        {
            return true;
        }
        // The lookup is skipped when the type could not be parsed.
        if (componentType.HasValue && RendererStyleKeys.TryGetValue(componentType.Value, out FrozenSet<string>? allowed)
            && allowed.Contains(key))
        {
            return true;
        }
        // The type set includes the Container itself, but its own table was already checked, so in
        // effect only descendant renderers can add keys here.
        return componentType == ComponentType.Container
            && !NonCascadedStyleKeys.Contains(key)
            && IsRendererStyleSupported(key, componentTypes);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. In a pod componentStyle, shadow is always accepted,
    /// iconMap is always rejected, and barHeight is accepted only if some descendant is a Bar. With
    /// an empty type set, only the cascaded keys are accepted.
    /// </summary>
    private static bool IsInheritedStyleSupported(string key, FrozenSet<ComponentType> componentTypes)
    {
        return CascadedTreeStyleKeys.Contains(key)
            || !NonCascadedStyleKeys.Contains(key) && IsRendererStyleSupported(key, componentTypes);
    }

    /// <summary>
    /// True as soon as any type in the set lists the key. An empty set, or a set of types with no
    /// table entry, gives false.
    /// </summary>
    private static bool IsRendererStyleSupported(string key, FrozenSet<ComponentType> componentTypes)
    {
        foreach (ComponentType type in componentTypes)
        {
            if (RendererStyleKeys.TryGetValue(type, out FrozenSet<string>? allowed) && allowed.Contains(key))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Includes the element's own parsed type as well as its descendants'. The first level follows
    /// componentsProperty, which is "components" for pods and templates, and "children" is followed
    /// below that.
    /// </summary>
    private static FrozenSet<ComponentType> GetComponentTypes(
        JsonElement component,
        string componentsProperty = "children")
    {
        HashSet<ComponentType> types = new();
        CollectComponentTypes(component, componentsProperty, types);
        return types.ToFrozenSet();
    }

    /// <summary>
    /// Parsing ignores case, so "trace" and "TRACE" both give Trace. Enum.TryParse also accepts
    /// numeric text, which yields the enum value with that number even if no member defines it.
    /// </summary>
    private static ComponentType? GetComponentType(JsonElement component)
    {
        return component.TryGetProperty("type", out JsonElement type)
            && type.ValueKind == JsonValueKind.String
            && Enum.TryParse<ComponentType>(type.GetString(), ignoreCase: true, out ComponentType componentType)
            ? componentType
            : null;
    }

    /// <summary>
    /// Arrays are flattened item by item, and scalars are ignored. The element's own type is added
    /// before its children are visited.
    /// </summary>
    private static void CollectComponentTypes(
        JsonElement element,
        string componentsProperty,
        HashSet<ComponentType> componentTypes)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                CollectComponentTypes(item, componentsProperty, componentTypes);
            }
            return;
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        ComponentType? componentType = GetComponentType(element);
        if (componentType.HasValue)
        {
            componentTypes.Add(componentType.Value);
        }
        if (element.TryGetProperty(componentsProperty, out JsonElement children)
            && children.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in children.EnumerateArray())
            {
                // Below the first level, descendants are always found through "children", whatever
                // property the first level used.
                CollectComponentTypes(child, "children", componentTypes);
            }
        }
    }

    /// <summary>
    /// The fallback is used when the property is missing or not a string. An empty string is still
    /// a string, so an id of "" is returned as empty and the fallback is not used.
    /// </summary>
    private static string GetIdentifier(JsonElement element, string propertyName, string fallback)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return fallback;
        }
        return value.GetString() ?? fallback;
    }

    /// <summary>
    /// Only names that start with an uppercase letter can match. For example, "BarHeight" becomes
    /// "barHeight", which is known, so the name counts as a known key that rules cannot target.
    /// </summary>
    private static bool IsKnownStyleKeyName(string key)
    {
        return key.Length > 0 && char.IsUpper(key[0]) && KnownStyleKeys.Contains(char.ToLowerInvariant(key[0]) + key[1..]);
    }

    /// <summary>
    /// The first letter is raised because IsColorStyleProperty is queried with PascalCase names,
    /// the same form rule targets use. For example, "accentColor" is looked up as "AccentColor".
    /// </summary>
    private static bool IsColorStyleKey(string key)
    {
        return key.Length > 0 && DashboardThemeColorTokens.IsColorStyleProperty(char.ToUpperInvariant(key[0]) + key[1..]);
    }

    /// <summary>
    /// Returns true only when an issue was added, which tells the rule and band linters to skip
    /// their support check. A non-string value, or one without a leading "@", is ignored and
    /// returns false. A token on a property that IsColorStyleProperty rejects is reported with the
    /// target name as its key.
    /// </summary>
    private static bool LintConditionalThemeColorToken(
        JsonElement value,
        string componentId,
        string targetStyleProperty,
        string location,
        List<DashboardDocumentLintIssue> issues)
    {
        if (value.ValueKind != JsonValueKind.String || !(value.GetString() ?? string.Empty).StartsWith('@'))
        {
            return false;
        }
        if (!DashboardThemeColorTokens.IsColorStyleProperty(targetStyleProperty))
        {
            AddIssue(componentId, targetStyleProperty, DashboardDocumentLintIssueKind.ThemeColorTokenForNonColorStyleProperty, location, issues);
            return true;
        }

        return LintThemeColorToken(value, componentId, location, issues);
    }

    /// <summary>
    /// Text without a leading "@" is not a theme token and is left alone. A valid token also
    /// returns false, so true always means an issue was recorded.
    /// </summary>
    private static bool LintThemeColorToken(
        JsonElement value,
        string componentId,
        string location,
        List<DashboardDocumentLintIssue> issues)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        string token = value.GetString() ?? string.Empty;
        if (!token.StartsWith('@'))
        {
            return false;
        }
        // The validator signals a bad token by throwing JsonException, which is turned into an
        // issue keyed by the token text. Any other exception type propagates out of the lint.
        try
        {
            ThemeColorValueJsonConverter.ValidateThemeColorToken(token);
        }
        catch (JsonException)
        {
            AddIssue(componentId, token, DashboardDocumentLintIssueKind.UnknownThemeColorToken, location, issues);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false for keys that are not length keys. Null is allowed. A number must come back
    /// from TryGetDouble as a finite double, so a value such as 1e400 that does not is rejected.
    /// Strings must pass TryParsePercentage. Booleans, objects and arrays are always invalid, so
    /// fontSize true is reported.
    /// </summary>
    private static bool HasInvalidComponentLength(JsonProperty property)
    {
        if (!ComponentLengthStyleKeys.Contains(property.Name))
        {
            return false;
        }

        return property.Value.ValueKind switch
        {
            JsonValueKind.Null => false,
            JsonValueKind.Number => !property.Value.TryGetDouble(out double number) || !double.IsFinite(number),
            JsonValueKind.String => !JsonComponentLengthParser.TryParsePercentage(property.Value.GetString(), out _),
            _ => true,
        };
    }

    /// <summary>
    /// Applies the length check to a style class once, tagging each issue with the class name. The
    /// per-reference LintStyle calls then skip this check.
    /// </summary>
    private static void LintComponentLengthValues(
        JsonElement style,
        string styleName,
        List<DashboardDocumentLintIssue> issues,
        string path)
    {
        foreach (JsonProperty property in style.EnumerateObject())
        {
            if (HasInvalidComponentLength(property))
            {
                AddIssue(styleName, property.Name, DashboardDocumentLintIssueKind.InvalidStyleValue, path + "." + property.Name, issues);
            }
        }
    }

    private static void AddIssue(string componentId, string key, DashboardDocumentLintIssueKind kind, string location, List<DashboardDocumentLintIssue> issues)
    {
        issues.Add(new DashboardDocumentLintIssue(componentId, key, kind, location));
    }

    /// <summary>
    /// Keys are compared ordinally and case-sensitively, and duplicate names collapse into one
    /// entry.
    /// </summary>
    private static FrozenSet<string> StyleKeys(params string[] keys) => keys.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Holds what is needed to lint a shared style class as if it were written inline on the
    /// referencing component: its id, its own type, its descendant types and its surface.
    /// </summary>
    private sealed record StyleReference(
        string Name,
        string ComponentId,
        ComponentType? ComponentType,
        FrozenSet<ComponentType> ComponentTypes,
        StyleSurface Surface);

    /// <summary>
    /// Count is only the length of the cycleBindings array; the bindings themselves are not
    /// inspected.
    /// </summary>
    private sealed record ComponentCycleBindings(string ComponentId, int Count, string Location);

    /// <summary>
    /// Freeform applies only to the direct entries of a freeformComponents array. Their children,
    /// and every other component array, are ComponentTree.
    /// </summary>
    private enum StyleSurface
    {
        ComponentTree = 0,
        Freeform = 1,
    }
}
