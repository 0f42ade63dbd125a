/*
 * Converts a whole dashboard layout between its JSON form and the domain model, filling defaults
 * for partial files, and then checks that every component's StyleRef names a defined style. Enum
 * parsing elsewhere in the class reports unrecognized names through two thread-static fields.
 * ReportUnknownValues sets those fields for the duration of one conversion callback and restores
 * them afterwards. EnumerateComponents walks every component reachable from a layout, nested
 * children included, and is what the style check iterates over.
 */
using System.Text.Json;

namespace SimOs.Core.Dashboard.Serialization;

public static partial class DashboardModelConverter
{
    /// <summary>
    /// Per-thread set of (enum type name, raw value) pairs already reported in the current
    /// ReportUnknownValues scope. It is null outside any scope, and reports are then dropped.
    /// </summary>
    [ThreadStatic]
    private static HashSet<(string?, string)>? reportedUnknownValues;

    /// <summary>
    /// Per-thread callback that receives each unknown value the first time it is seen in the
    /// current scope.
    /// </summary>
    [ThreadStatic]
    private static Action<string, string>? unknownValueSink;

    /// <summary>
    /// Runs convert with a fresh dedup set and the given sink installed on the calling thread, then
    /// restores whatever was there before, even if convert throws. Nested calls stack: the inner
    /// scope starts with an empty set and its own sink. Because the state is per thread, parsing
    /// done on another thread, or deferred until after convert returns, is not reported. Example:
    /// two components both using ButtonAction "Flip" produce one call,
    /// onUnknownValue("ButtonAction", "Flip").
    /// </summary>
    public static TResult ReportUnknownValues<TResult>(
        Func<TResult> convert,
        Action<string, string> onUnknownValue)
    {
        ArgumentNullException.ThrowIfNull(convert);
        ArgumentNullException.ThrowIfNull(onUnknownValue);
        var previousReported = reportedUnknownValues;
        var previousSink = unknownValueSink;
        reportedUnknownValues = new HashSet<(string?, string)>();
        unknownValueSink = onUnknownValue;
        try { return convert(); }
        finally
        {
            reportedUnknownValues = previousReported;
            unknownValueSink = previousSink;
        }
    }

    /// <summary>
    /// Builds the domain layout. Missing overlay and popup lists are replaced by the built-in
    /// defaults, while an explicitly empty list stays empty. A missing target size becomes 800 by
    /// 480, and missing timestamps become the current UTC time at the moment of loading.
    /// </summary>
    public static SimOs.Core.Dashboard.Models.DashboardLayout ToDomain(JsonDashboardLayout json)
    {
        var pods = json.Pods.Select(ToDomain).ToList();
        var screens = json.Screens?.Select(ToDomain).ToList() ?? new();
        // Runs for both a missing and an empty Screens array, giving the layout a single screen
        // "main" with one layer "default".
        if (screens.Count == 0)
        {
            screens.Add(new SimOs.Core.Dashboard.Models.DashboardScreen
            {
                Id = "main", Name = "Main",
                Layers = [new SimOs.Core.Dashboard.Models.ScreenLayer
                {
                    // Pods here is the same list instance assigned to the layout's own Pods below,
                    // not a copy.
                    Id = "default", Name = "Default", Pods = pods,
                }],
            });
        }
        var layout = new SimOs.Core.Dashboard.Models.DashboardLayout
        {
            Id = json.Id, Name = json.Name, Description = json.Description,
            Theme = ToDomain(json.Theme),
            Styles = json.Styles?.ToDictionary(pair => pair.Key, pair => ToDomain(pair.Value), StringComparer.Ordinal)
                    ?? new Dictionary<string, SimOs.Core.Dashboard.Components.ComponentStyleOverrides>(StringComparer.Ordinal),
            Grid = ToDomain(json.Grid), Pods = pods,
            Overlays = json.Overlays?.Select(ToDomain).ToList(),
            OverlayDefinitions = json.OverlayDefinitions?.Select(OverlayDefinitionToDomain).ToList()
                                 ?? SimOs.Core.Dashboard.Templates.BuiltInOverlayDefinitions.GetDefaults(),
            FreeformComponents = json.FreeformComponents?.Select(ToDomain).ToList(),
            ResizeMode = ParseEnum<SimOs.Core.Dashboard.Models.DashboardResizeMode>(json.ResizeMode) ?? default,
            Guides = json.Guides?.Select(GuideToDomain).ToList(),
            PodGuides = json.PodGuides?.ToDictionary(kvp => kvp.Key, kvp => (IReadOnlyList<SimOs.Core.Dashboard.Models.GuideDefinition>?)kvp.Value.Select(GuideToDomain).ToList()),
            CustomTemplates = json.CustomTemplates?.Select(ToDomain).ToList(),
            Colorways = json.Colorways?.Select(ToDomain).ToList() ?? new(),
            Version = json.Version, Screens = screens,
            Popups = json.PopupDefinitions?.Select(PopupDefinitionToDomain).ToList()
                     ?? SimOs.Core.Dashboard.Templates.BuiltInPopupDefinitions.GetDefaults(),
            ScreenCycleConfig = json.ScreenCycleConfig is not null ? ToDomain(json.ScreenCycleConfig) : null,
            TargetWidth = json.TargetWidth ?? 800,
            TargetHeight = json.TargetHeight ?? 480,
            IsBuiltIn = json.IsBuiltIn,
            IsHidden = json.Hidden,
            Author = json.Author,
            CreatedAt = json.CreatedAt ?? DateTimeOffset.UtcNow,
            ModifiedAt = json.ModifiedAt ?? DateTimeOffset.UtcNow,
            ExtensionData = json.ExtensionData is { Count: > 0 }
                ? new Dictionary<string, JsonElement>(json.ExtensionData, StringComparer.Ordinal)
                : null,
        };
        // Runs after construction because it walks the finished layout, including any synthesized
        // screen. It throws JsonException on the first blank style name or unknown reference.
        ValidateStyleReferences(layout);
        return layout;
    }

    /// <summary>
    /// Empty Styles, Colorways and Screens are written as null, whereas Popups is always written as
    /// a list. Combined with the read defaults, saving a file that had no screens writes out the
    /// synthesized main screen, and saving one without popups writes the built-in popup definitions
    /// explicitly.
    /// </summary>
    public static JsonDashboardLayout ToJson(SimOs.Core.Dashboard.Models.DashboardLayout layout) => new()
    {
        Id = layout.Id, Name = layout.Name, Description = layout.Description,
        Theme = ToJson(layout.Theme),
        Styles = layout.Styles.Count > 0 ? layout.Styles.ToDictionary(pair => pair.Key, pair => ToJson(pair.Value), StringComparer.Ordinal) : null,
        Grid = ToJson(layout.Grid),
        Pods = layout.Pods.Select(ToJson).ToList(),
        Overlays = layout.Overlays?.Select(ToJson).ToList(),
        OverlayDefinitions = layout.OverlayDefinitions?.Select(OverlayDefinitionToJson).ToList(),
        FreeformComponents = layout.FreeformComponents?.Select(ToJson).ToList(),
        ResizeMode = layout.ResizeMode.ToString(),
        Guides = layout.Guides?.Select(GuideToJson).ToList(),
        PodGuides = layout.PodGuides?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Select(GuideToJson).ToList()),
        CustomTemplates = layout.CustomTemplates?.Select(ToJson).ToList(),
        Colorways = layout.Colorways.Count > 0 ? layout.Colorways.Select(ToJson).ToList() : null,
        Version = layout.Version,
        Screens = layout.Screens.Count > 0 ? layout.Screens.Select(ToJson).ToList() : null,
        PopupDefinitions = layout.Popups.Select(PopupDefinitionToJson).ToList(),
        ScreenCycleConfig = layout.ScreenCycleConfig is not null ? ToJson(layout.ScreenCycleConfig) : null,
        TargetWidth = layout.TargetWidth,
        TargetHeight = layout.TargetHeight,
        IsBuiltIn = layout.IsBuiltIn,
        Hidden = layout.IsHidden,
        Author = layout.Author,
        CreatedAt = layout.CreatedAt,
        ModifiedAt = layout.ModifiedAt,
        ExtensionData = layout.ExtensionData is { Count: > 0 }
            ? new Dictionary<string, JsonElement>(layout.ExtensionData, StringComparer.Ordinal)
            : null,
    };

    private static void ValidateStyleReferences(SimOs.Core.Dashboard.Models.DashboardLayout layout)
    {
        foreach (var styleName in layout.Styles.Keys)
        {
            if (string.IsNullOrWhiteSpace(styleName))
                throw new JsonException("Dashboard style class names must not be empty.");
        }

        foreach (var component in EnumerateComponents(layout))
        {
            var styleRef = component.StyleRef;
            if (!string.IsNullOrEmpty(styleRef) && !layout.Styles.ContainsKey(styleRef))
            {
                throw new JsonException(
                    $"Unknown dashboard style class '{styleRef}' on component '{component.Id}'.");
            }
        }
    }

    /// <summary>
    /// Lazily yields components in a fixed order: top-level pods, pods on every screen layer,
    /// freeform components, popups, overlay definitions, then custom templates. When the screen was
    /// synthesized from the top-level pods, that list is walked twice and each of its components is
    /// yielded twice.
    /// </summary>
    internal static IEnumerable<SimOs.Core.Dashboard.Components.ComponentDefinition> EnumerateComponents(
        SimOs.Core.Dashboard.Models.DashboardLayout layout)
    {
        foreach (var pod in layout.Pods)
        {
            foreach (var component in EnumerateComponents(pod.Components))
                yield return component;
        }

        foreach (var screen in layout.Screens)
        {
            foreach (var layer in screen.Layers)
            {
                foreach (var pod in layer.Pods)
                {
                    foreach (var component in EnumerateComponents(pod.Components))
                        yield return component;
                }
            }
        }

        foreach (var component in EnumerateComponents(layout.FreeformComponents))
            yield return component;

        foreach (var popup in layout.Popups)
        {
            foreach (var component in EnumerateComponents(popup.Components))
                yield return component;
        }

        foreach (var overlay in layout.OverlayDefinitions ?? [])
        {
            foreach (var component in EnumerateComponents(overlay.Components))
                yield return component;
        }

        foreach (var template in layout.CustomTemplates ?? [])
        {
            foreach (var component in EnumerateComponents(template.Components))
                yield return component;
        }
    }

    /// <summary>
    /// Pre-order depth-first walk: each component is yielded before its children, and a null list
    /// yields nothing.
    /// </summary>
    internal static IEnumerable<SimOs.Core.Dashboard.Components.ComponentDefinition> EnumerateComponents(
        IReadOnlyList<SimOs.Core.Dashboard.Components.ComponentDefinition>? components)
    {
        if (components is null)
            yield break;

        foreach (var component in components)
        {
            yield return component;
            foreach (var child in EnumerateComponents(component.Children))
                yield return child;
        }
    }
}
