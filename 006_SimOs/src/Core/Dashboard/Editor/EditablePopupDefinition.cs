using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Domain = SimOs.Core.Dashboard.Models.PopupDefinition;
using DismissBehaviorKind = SimOs.Core.Dashboard.Models.DismissBehavior;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Resources.Strings;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Editor-layer model for a popup definition.
/// Wraps the actively-edited scalar properties as [ObservableProperty]
/// so that WPF bindings fire PropertyChanged on user edits.
/// Components are exposed as an ObservableCollection of EditableComponentDefinition.
/// ShowTrigger and StyleOverrides remain plain clone properties (not bound in the editor UI).
/// </summary>
public partial class EditablePopupDefinition : TrackableObject
{
    // ── Observable scalar properties ──────────────────────────────────────────────

    /// <summary>Unique identifier for this popup instance.</summary>
    [ObservableProperty] private string _id = string.Empty;

    /// <summary>Human-readable display name.</summary>
    [ObservableProperty] private string _name = string.Empty;

    /// <summary>Whether this popup is enabled.</summary>
    [ObservableProperty] private bool _isEnabled = true;

    /// <summary>Designer ghost visibility state. Default: visible.</summary>
    [property: ExcludeFromHistory]
    [ObservableProperty] private bool isGhostVisible = true;

    /// <summary>The kind of popup.</summary>
    [ObservableProperty] private PopupType _popupType;

    /// <summary>Custom popup type key (only used when PopupType == Custom).</summary>
    [ObservableProperty] private string? _customKey;

    /// <summary>Width of the popup panel in device pixels.</summary>
    [ObservableProperty] private double _width = 200;

    /// <summary>Height of the popup panel in device pixels.</summary>
    [ObservableProperty] private double _height = 80;

    /// <summary>How the popup is positioned on the display.</summary>
    [ObservableProperty] private OverlayPositionMode _positionMode = OverlayPositionMode.Manual;

    /// <summary>Anchor corner when PositionMode is Anchor.</summary>
    [ObservableProperty] private OverlayAnchor? _anchorPoint;

    /// <summary>Horizontal offset in device pixels from the anchor point.</summary>
    [ObservableProperty] private double _offsetX;

    /// <summary>Vertical offset in device pixels from the anchor point.</summary>
    [ObservableProperty] private double _offsetY;

    /// <summary>Whether this popup renders as a banner in the notification area.</summary>
    [ObservableProperty] private bool _isAlertBanner;

    /// <summary>Display priority — higher values appear on top.</summary>
    [ObservableProperty] private PopupPriority _priority = PopupPriority.Normal;

    /// <summary>Per-popup Z-order override.</summary>
    [ObservableProperty] private int _zIndex;

    /// <summary>Grid-based layout for positioning components.</summary>
    [ObservableProperty] private EditableGridDefinition _grid = new();

    // ── Components collection ─────────────────────────────────────────────────────

    /// <summary>
    /// Editable component list for automatic material binding.
    /// </summary>
    public ObservableCollection<EditableComponentDefinition> Components { get; set; } = new();

    // ── ShowTrigger flattened into editor-facing scalars ──────────────────────────
    // ShowTrigger is a domain-only clone property; the EUI reads/writes these
    // scalar properties and assembles the domain TriggerDefinition in ToDomain().

    /// <summary>Raw trigger cloned from the domain model.</summary>
    public TriggerDefinition? ShowTrigger { get; set; }

    /// <summary>Trigger kind selected in the trigger kind combo. Default: Manual.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEventNameVisible))]
    [NotifyPropertyChangedFor(nameof(IsTelemetryConditionVisible))]
    private TriggerType _triggerKind = TriggerType.Manual;

    /// <summary>
    /// IsEventNameVisible reflects whether the telemetry-event sub-panel should be shown.
    /// True when TriggerKind == NamedEvent.
    /// </summary>
    public bool IsEventNameVisible => TriggerKind == TriggerType.NamedEvent;

    /// <summary>Raw event name string the user entered in the event-name TextBox.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTriggerEventNameAdvisory))]
    [NotifyPropertyChangedFor(nameof(TriggerEventNameAdvisoryMessage))]
    private string _triggerEventName = string.Empty;

    /// <summary>
    /// Gets whether the event name is not one of the known component event names.
    /// Returns <see langword="false"/> when <see cref="TriggerEventName"/> is empty or whitespace.
    /// </summary>
    public bool IsTriggerEventNameAdvisory =>
        !string.IsNullOrWhiteSpace(TriggerEventName) &&
        !ComponentEventDetector.KnownEventNames.Contains(
            TriggerEventName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the translated advisory message for an unrecognized event name,
    /// or <see cref="string.Empty"/> when the name is known or empty.
    /// </summary>
    public string TriggerEventNameAdvisoryMessage =>
        IsTriggerEventNameAdvisory
            ? ValidationStrings.Advisory_UnknownEventName
            : string.Empty;

    /// <summary>
    /// IsTelemetryConditionVisible reflects whether the telemetry-condition sub-panel
    /// should be shown. True when TriggerKind == TelemetryCondition.
    /// </summary>
    public bool IsTelemetryConditionVisible => TriggerKind == TriggerType.TelemetryCondition;

    /// <summary>Telemetry property name for the trigger condition.</summary>
    [ObservableProperty] private string _triggerConditionProperty = string.Empty;

    /// <summary>Rich condition expression for the popup trigger.</summary>
    [ObservableProperty] private EditableConditionExpression? _triggerConditionEditable;

    // ── DismissBehavior flattened into editor scalars ─────────────────────────────
    // DismissBehavior is also a domain-only clone property; assembled in ToDomain().

    /// <summary>The selected dismiss behavior. Default: ConditionCleared.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAutoTimerVisible))]
    private DismissBehavior _dismissBehaviorValue = DismissBehaviorKind.ConditionCleared;

    /// <summary>
    /// Auto-dismiss duration in milliseconds. Default 3000.
    /// </summary>
    [ObservableProperty] private int _autoDismissMs = 3000;

    /// <summary>
    /// IsAutoTimerVisible reflects whether the auto-dismiss timer spinner row
    /// should be shown. True when DismissBehaviorValue == AutoTimer.
    /// </summary>
    public bool IsAutoTimerVisible => DismissBehaviorValue == DismissBehaviorKind.AutoTimer;

    // ── Clone properties for non-bound domain types ───────────────────────────────
    // Cloned in FromDomain; not PropertyChanged-bound in editor UI.

    /// <summary>Style overrides for this popup.</summary>
    public SurfaceStyleOverrides StyleOverrides { get; set; }

    /// <summary>
    /// Default DismissConfig for this editor surface.
    /// The flattened scalar properties (DismissBehaviorValue, AutoDismissMs) drive the UI;
    /// ToDomain assembles the domain config from them.
    /// </summary>
    public DismissConfig DismissBehavior { get; set; } = new() { Behavior = DismissBehaviorKind.ConditionCleared };

    // ── FromDomain / ToDomain ─────────────────────────────────────────────────────

    /// <summary>
    /// Creates an EditablePopupDefinition from the given domain popup definition.
    /// The trigger and dismiss settings are exploded into their editor-facing scalar properties.
    /// </summary>
    public static EditablePopupDefinition FromDomain(Domain domain) =>
        new()
        {
            Id = domain.Id,
            Name = domain.Name,
            IsEnabled = domain.IsEnabled,
            PopupType = domain.PopupType,
            CustomKey = domain.CustomKey,
            Width = domain.Width,
            Height = domain.Height,
            PositionMode = domain.PositionMode,
            AnchorPoint = domain.AnchorPoint,
            OffsetX = domain.OffsetX,
            OffsetY = domain.OffsetY,
            IsAlertBanner = domain.IsAlertBanner,
            Priority = domain.Priority,
            ZIndex = domain.ZIndex,
            Grid = EditableGridDefinition.FromDomain(domain.Grid),
            Components = new ObservableCollection<EditableComponentDefinition>(
                domain.Components.Select(c => EditableComponentDefinition.FromDomain(c))),
            StyleOverrides = domain.StyleOverrides,

            // Trigger exploded into editor scalars
            ShowTrigger = domain.ShowTrigger,   // base clone — also surfaced raw
            TriggerKind = domain.ShowTrigger?.TriggerType ?? TriggerType.Manual,
            TriggerEventName = domain.ShowTrigger?.EventName ?? string.Empty,
            TriggerConditionProperty = domain.ShowTrigger?.Condition is SimpleCondition sc ? sc.Property : string.Empty,
            TriggerConditionEditable = domain.ShowTrigger?.Condition is ConditionExpression ce
                ? EditableConditionExpression.FromDomain(ce)
                : null,

            // DismissBehavior exploded into editor scalars
            DismissBehavior = domain.DismissBehavior,   // base clone — also surfaced raw
            DismissBehaviorValue = domain.DismissBehavior.Behavior,
            AutoDismissMs = domain.DismissBehavior.AutoDismissMs ?? 3000,
        };

    /// <summary>
    /// Converts this editable popup definition back into an immutable domain PopupDefinition.
    /// Assembles editor scalars back into the nested domain objects.
    /// </summary>
    public Domain ToDomain() =>
        new()
        {
            Id = Id,
            Name = Name,
            IsEnabled = IsEnabled,
            PopupType = PopupType,
            CustomKey = CustomKey,
            Width = Width,
            Height = Height,
            PositionMode = PositionMode,
            AnchorPoint = AnchorPoint,
            OffsetX = OffsetX,
            OffsetY = OffsetY,
            IsAlertBanner = IsAlertBanner,
            Priority = Priority,
            ZIndex = ZIndex,
            Grid = Grid.ToDomain(),
            Components = Components.Count > 0
                ? Components.Select(c => c.ToDomain()).ToList()
                : new List<ComponentDefinition>(),
            StyleOverrides = StyleOverrides,

            // Reconstruct ShowTrigger from editor scalars
            ShowTrigger = TriggerKind switch
            {
                TriggerType.Manual => null,
                TriggerType.NamedEvent => new TriggerDefinition
                {
                    TriggerType = TriggerType.NamedEvent,
                    EventName = string.IsNullOrWhiteSpace(TriggerEventName) ? null : TriggerEventName,
                },
                TriggerType.TelemetryCondition => new TriggerDefinition
                {
                    TriggerType = TriggerType.TelemetryCondition,
                    Condition = TriggerConditionEditable?.ToDomain()
                        ?? (!string.IsNullOrWhiteSpace(TriggerConditionProperty)
                            ? (ConditionExpression)new SimpleCondition
                              {
                                  // Reached only when TriggerConditionEditable is null and
                                  // TriggerConditionProperty is not blank, because the editable
                                  // expression takes precedence through the ?? above. Only the
                                  // property name comes from the editor here; the operator is
                                  // always GreaterOrEqual and the threshold always 0.0. So a
                                  // property of "Speed" becomes the condition Speed >= 0.0,
                                  // whatever operator or threshold a SimpleCondition loaded in
                                  // FromDomain had, since FromDomain keeps only its Property in
                                  // this scalar. If the property is empty or whitespace, Condition
                                  // is null, but the trigger is still emitted with TriggerType
                                  // TelemetryCondition rather than being dropped. The explicit
                                  // cast to ConditionExpression gives both arms of the conditional
                                  // a common type with null.
                                  Property = TriggerConditionProperty,
                                  Operator = ComparisonOp.GreaterOrEqual,
                                  NumericThreshold = 0.0,
                              }
                            : null),
                },
                _ => ShowTrigger,
            },

            // Reconstruct DismissBehavior from editor scalars
            DismissBehavior = new DismissConfig
            {
                Behavior = DismissBehaviorValue,
                AutoDismissMs = DismissBehaviorValue == DismissBehaviorKind.AutoTimer ? AutoDismissMs : null,
            },
        };
}
