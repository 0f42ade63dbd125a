/*
 * Converts screens with their layers, overlay and popup definitions, show triggers, dismiss
 * settings, screen switch rules, cycle settings and condition expressions between JSON and domain
 * form. Reading substitutes a fixed default for each missing or unknown enum name. Writing emits
 * null for IsEnabled true and for a popup ZIndex of 0, which read back to those same values.
 * Condition expressions are polymorphic: a Type string selects simple, compound or not on read,
 * and the runtime subtype sets it on write. Overlays, popups and layers reuse the grid, component
 * and style converters from the other parts of the class.
 */
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Serialization;

public static partial class DashboardModelConverter
{
    // ---- Screen conversion ----

    internal static Models.DashboardScreen ToDomain(JsonDashboardScreen json)
    {
        // Layers is required and converted without a null check. Screen-level overlays, popups and
        // switch rules stay null when absent.
        var screen = new Models.DashboardScreen
        {
            Id = json.Id,
            Name = json.Name,
            Grid = json.Grid is not null ? ToDomain(json.Grid) : null,
            Layers = json.Layers.Select(ToDomain).ToList(),
            ScreenOverlays = json.ScreenOverlays?.Select(OverlayDefinitionToDomain).ToList(),
            ScreenPopups = json.ScreenPopups?.Select(PopupDefinitionToDomain).ToList(),
            SwitchRules = json.SwitchRules?.Select(ToDomain).ToList(),
        };
        // Missing or empty extension data is stored as null.
        screen.ExtensionData = CopyExtensionData(json.ExtensionData);
        return screen;
    }

    /// <summary>
    /// Layers is always written, through a collection expression. The optional lists stay null when
    /// the screen has none.
    /// </summary>
    internal static JsonDashboardScreen ToJson(Models.DashboardScreen screen) => new()
    {
        Id = screen.Id,
        Name = screen.Name,
        Grid = screen.Grid is not null ? ToJson(screen.Grid) : null,
        Layers = [.. screen.Layers.Select(ToJson)],
        ScreenOverlays = screen.ScreenOverlays?.Select(OverlayDefinitionToJson).ToList(),
        ScreenPopups = screen.ScreenPopups?.Select(PopupDefinitionToJson).ToList(),
        SwitchRules = screen.SwitchRules?.Select(ToJson).ToList(),
        ExtensionData = CopyExtensionData(screen.ExtensionData),
    };

    /// <summary>
    /// Pods is required for every layer. The visibility rule is optional and goes through the
    /// condition converter.
    /// </summary>
    internal static Models.ScreenLayer ToDomain(JsonScreenLayer json) => new()
    {
        Id = json.Id,
        Name = json.Name,
        ZOrder = json.ZOrder,
        IsVisible = json.IsVisible,
        VisibilityRule = json.VisibilityRule is not null ? ConditionToDomain(json.VisibilityRule) : null,
        Pods = json.Pods.Select(ToDomain).ToList(),
    };

    /// <summary>
    /// Layer pods are always written as a list.
    /// </summary>
    internal static JsonScreenLayer ToJson(Models.ScreenLayer layer) => new()
    {
        Id = layer.Id,
        Name = layer.Name,
        ZOrder = layer.ZOrder,
        IsVisible = layer.IsVisible,
        VisibilityRule = layer.VisibilityRule is not null ? ConditionToJson(layer.VisibilityRule) : null,
        Pods = [.. layer.Pods.Select(ToJson)],
    };

    // ---- Overlay conversion ----

    internal static Models.OverlayDefinition OverlayDefinitionToDomain(JsonOverlayDefinition json) => new()
    {
        Id = json.Id,
        Name = json.Name,
        IsEnabled = json.IsEnabled ?? true,
        OverlayType = ParseOrDefault(json.OverlayType, Overlays.OverlayType.None),
        Priority = json.Priority,
        CustomKey = json.CustomKey,
        Width = json.Width, Height = json.Height,
        PositionMode = ParseOrDefault(json.PositionMode, Models.OverlayPositionMode.Center),
        AnchorPoint = ParseEnum<Models.OverlayAnchor>(json.AnchorPoint),
        OffsetX = json.OffsetX, OffsetY = json.OffsetY,
        Grid = ToDomain(json.Grid),
        Components = json.Components.Select(ToDomain).ToList(),
        StyleOverrides = json.StyleOverrides is not null ? ToDomain(json.StyleOverrides) : null,
        ShowTrigger = json.ShowTrigger is not null ? TriggerToDomain(json.ShowTrigger) : null,
        DismissBehavior = DismissToDomain(json.DismissBehavior),
    };

    /// <summary>
    /// IsEnabled is written as null when true and as false otherwise, matching the read default of
    /// true, so an enabled overlay carries no flag. On read, OverlayType falls back to None and
    /// PositionMode to Center, while AnchorPoint stays null when missing or unknown.
    /// </summary>
    internal static JsonOverlayDefinition OverlayDefinitionToJson(Models.OverlayDefinition overlay) => new()
    {
        Id = overlay.Id,
        Name = overlay.Name,
        IsEnabled = overlay.IsEnabled ? null : false,
        OverlayType = overlay.OverlayType.ToString(),
        Priority = overlay.Priority,
        CustomKey = overlay.CustomKey,
        Width = overlay.Width, Height = overlay.Height,
        PositionMode = overlay.PositionMode.ToString(),
        AnchorPoint = overlay.AnchorPoint?.ToString(),
        OffsetX = overlay.OffsetX, OffsetY = overlay.OffsetY,
        Grid = ToJson(overlay.Grid),
        Components = [.. overlay.Components.Select(ToJson)],
        StyleOverrides = overlay.StyleOverrides is not null ? ToJson(overlay.StyleOverrides) : null,
        ShowTrigger = overlay.ShowTrigger is not null ? TriggerToJson(overlay.ShowTrigger) : null,
        DismissBehavior = DismissToJson(overlay.DismissBehavior),
    };

    // ---- Popup conversion ----

    internal static Models.PopupDefinition PopupDefinitionToDomain(JsonPopupDefinition json) => new()
    {
        Id = json.Id,
        Name = json.Name,
        IsEnabled = json.IsEnabled ?? true,
        PopupType = ParseOrDefault(json.PopupType, Popups.PopupType.Flag),
        CustomKey = json.CustomKey,
        Width = json.Width, Height = json.Height,
        PositionMode = ParseOrDefault(json.PositionMode, Models.OverlayPositionMode.Center),
        AnchorPoint = ParseEnum<Models.OverlayAnchor>(json.AnchorPoint),
        OffsetX = json.OffsetX, OffsetY = json.OffsetY,
        IsAlertBanner = json.IsAlertBanner,
        Priority = ParseOrDefault(json.Priority, Popups.PopupPriority.Normal),
        ZIndex = json.ZIndex ?? 0,
        Grid = ToDomain(json.Grid),
        Components = json.Components.Select(ToDomain).ToList(),
        StyleOverrides = json.StyleOverrides is not null ? ToDomain(json.StyleOverrides) : null,
        ShowTrigger = json.ShowTrigger is not null ? TriggerToDomain(json.ShowTrigger) : null,
        DismissBehavior = DismissToDomain(json.DismissBehavior),
    };

    /// <summary>
    /// Same IsEnabled convention as overlays. A ZIndex of 0 is written as null, and null reads back
    /// as 0. On read, PopupType defaults to Flag and Priority to Normal.
    /// </summary>
    internal static JsonPopupDefinition PopupDefinitionToJson(Models.PopupDefinition popup) => new()
    {
        Id = popup.Id,
        Name = popup.Name,
        IsEnabled = popup.IsEnabled ? null : false,
        PopupType = popup.PopupType.ToString(),
        CustomKey = popup.CustomKey,
        Width = popup.Width, Height = popup.Height,
        PositionMode = popup.PositionMode.ToString(),
        AnchorPoint = popup.AnchorPoint?.ToString(),
        OffsetX = popup.OffsetX, OffsetY = popup.OffsetY,
        IsAlertBanner = popup.IsAlertBanner,
        Priority = popup.Priority.ToString(),
        ZIndex = popup.ZIndex == 0 ? null : popup.ZIndex,
        Grid = ToJson(popup.Grid),
        Components = [.. popup.Components.Select(ToJson)],
        StyleOverrides = popup.StyleOverrides is not null ? ToJson(popup.StyleOverrides) : null,
        ShowTrigger = popup.ShowTrigger is not null ? TriggerToJson(popup.ShowTrigger) : null,
        DismissBehavior = DismissToJson(popup.DismissBehavior),
    };

    // ---- Trigger conversion ----

    internal static Models.TriggerDefinition TriggerToDomain(JsonTriggerDefinition json) => new()
    {
        TriggerType = ParseOrDefault(json.TriggerType, Models.TriggerType.Manual),
        Condition = json.Condition is not null ? ConditionToDomain(json.Condition) : null,
        EventName = json.EventName,
    };

    /// <summary>
    /// A missing or unknown trigger type reads as Manual. The condition is optional in both
    /// directions.
    /// </summary>
    internal static JsonTriggerDefinition TriggerToJson(Models.TriggerDefinition trigger) => new()
    {
        TriggerType = trigger.TriggerType.ToString(),
        Condition = trigger.Condition is not null ? ConditionToJson(trigger.Condition) : null,
        EventName = trigger.EventName,
    };

    // ---- Dismiss config conversion ----

    internal static Models.DismissConfig DismissToDomain(JsonDismissConfig json) => new()
    {
        Behavior = ParseOrDefault(json.Behavior, Models.DismissBehavior.Manual),
        AutoDismissMs = json.AutoDismissMs,
    };

    /// <summary>
    /// A missing or unknown behavior reads as Manual; AutoDismissMs is passed through as is.
    /// </summary>
    internal static JsonDismissConfig DismissToJson(Models.DismissConfig config) => new()
    {
        Behavior = config.Behavior.ToString(),
        AutoDismissMs = config.AutoDismissMs,
    };

    // ---- Screen switch rule conversion ----

    internal static Models.ScreenSwitchRule ToDomain(JsonScreenSwitchRule json) => new()
    {
        TargetScreenId = json.TargetScreenId,
        Condition = ConditionToDomain(json.Condition),
        Priority = json.Priority,
    };

    /// <summary>
    /// Condition is required in both directions, since it is converted without a null check.
    /// </summary>
    internal static JsonScreenSwitchRule ToJson(Models.ScreenSwitchRule rule) => new()
    {
        TargetScreenId = rule.TargetScreenId,
        Condition = ConditionToJson(rule.Condition),
        Priority = rule.Priority,
    };

    // ---- Screen cycle config ----

    internal static Models.ScreenCycleConfig ToDomain(JsonScreenCycleConfig json) => new()
    {
        ButtonCycleEnabled = json.ButtonCycleEnabled,
        TouchSwipeEnabled = json.TouchSwipeEnabled,
        AutoRotateEnabled = json.AutoRotateEnabled,
        AutoRotateIntervalMs = json.AutoRotateIntervalMs,
    };

    /// <summary>
    /// Four plain fields copied each way with no defaults.
    /// </summary>
    internal static JsonScreenCycleConfig ToJson(Models.ScreenCycleConfig config) => new()
    {
        ButtonCycleEnabled = config.ButtonCycleEnabled,
        TouchSwipeEnabled = config.TouchSwipeEnabled,
        AutoRotateEnabled = config.AutoRotateEnabled,
        AutoRotateIntervalMs = config.AutoRotateIntervalMs,
    };

    // ---- Condition expression conversion ----

    internal static SimOs.Core.Conditions.ConditionExpression ConditionToDomain(JsonConditionExpression json) =>
        json.Type?.ToLowerInvariant() switch
        {
            "compound" => new SimOs.Core.Conditions.CompoundCondition
            {
                Logic = ParseOrDefault(json.Logic, SimOs.Core.Conditions.LogicOp.All),
                Conditions = json.Conditions?.Select(ConditionToDomain).ToList() ?? [],
            },
            "not" => new SimOs.Core.Conditions.NotCondition
            {
                Inner = json.Inner is not null
                    ? ConditionToDomain(json.Inner)
                    : new SimOs.Core.Conditions.SimpleCondition { Property = string.Empty, Operator = SimOs.Core.Conditions.ComparisonOp.Equals },
            },
            _ => new SimOs.Core.Conditions.SimpleCondition
            {
                Property = json.Property ?? string.Empty,
                Operator = ParseOrDefault(json.Operator, SimOs.Core.Conditions.ComparisonOp.Equals),
                NumericThreshold = json.NumericThreshold,
                NumericThresholdEnd = json.NumericThresholdEnd,
                NumericThresholdNotation = json.NumericThresholdNotation,
                StringThreshold = json.StringThreshold,
            },
        };

    /// <summary>
    /// On read, Type is matched case-insensitively. "compound" builds a CompoundCondition whose
    /// Logic defaults to All and whose list is empty when Conditions is missing. "not" wraps Inner
    /// or, without one, a SimpleCondition with an empty property and Equals. Any other or missing
    /// type is read as a simple condition. On write, each known subtype gets its discriminator, and
    /// any other ConditionExpression subtype is written as a bare simple condition with no fields.
    /// </summary>
    internal static JsonConditionExpression ConditionToJson(SimOs.Core.Conditions.ConditionExpression condition) =>
        condition switch
        {
            SimOs.Core.Conditions.SimpleCondition s => new JsonConditionExpression
            {
                Type = "simple",
                Property = s.Property,
                Operator = s.Operator.ToString(),
                NumericThreshold = s.NumericThreshold,
                NumericThresholdEnd = s.NumericThresholdEnd,
                NumericThresholdNotation = s.NumericThresholdNotation,
                StringThreshold = s.StringThreshold,
            },
            SimOs.Core.Conditions.CompoundCondition c => new JsonConditionExpression
            {
                Type = "compound",
                Logic = c.Logic.ToString(),
                Conditions = c.Conditions.Select(ConditionToJson).ToList(),
            },
            SimOs.Core.Conditions.NotCondition n => new JsonConditionExpression
            {
                Type = "not",
                Inner = ConditionToJson(n.Inner),
            },
            _ => new JsonConditionExpression { Type = "simple" },
        };
}
