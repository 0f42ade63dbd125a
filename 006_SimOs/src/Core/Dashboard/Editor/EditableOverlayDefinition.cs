using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace SimOs.Core.Dashboard.Editor
{
    public partial class EditableOverlayDefinition : TrackableObject
    {
        [ObservableProperty] string id = string.Empty;
        [ObservableProperty] string name = string.Empty;
        [ObservableProperty] bool isEnabled = true;
        [property: ExcludeFromHistory][ObservableProperty] bool isGhostVisible = true;
        [ObservableProperty] OverlayType overlayType;
        [ObservableProperty] int priority;
        [ObservableProperty] string? customKey;
        [ObservableProperty] double width = 200;
        [ObservableProperty] double height = 80;
        [ObservableProperty] OverlayPositionMode positionMode = OverlayPositionMode.Manual;
        [ObservableProperty] OverlayAnchor? anchorPoint;
        [ObservableProperty] double offsetX;
        [ObservableProperty] double offsetY;
        [ObservableProperty] EditableGridDefinition grid = new();
        public ObservableCollection<EditableComponentDefinition> Components { get; set; } = new();
        public SurfaceStyleOverrides? StyleOverrides { get; set; }

        /// <summary>
        /// Changing TriggerKind also raises PropertyChanged for both visibility flags, so panels
        /// bound to them update even though those properties have no setters.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsEventNameVisible), nameof(IsTelemetryConditionVisible))]
        TriggerType triggerKind = TriggerType.Manual;

        [ObservableProperty] string triggerEventName = string.Empty;
        [ObservableProperty] string triggerConditionProperty = string.Empty;
        [ObservableProperty] EditableConditionExpression? triggerConditionEditable;

        public bool IsEventNameVisible => TriggerKind == TriggerType.NamedEvent;
        public bool IsTelemetryConditionVisible => TriggerKind == TriggerType.TelemetryCondition;

        public TriggerDefinition? ShowTrigger { get; set; }

        public DismissConfig DismissBehavior { get; set; } = new() { Behavior = Models.DismissBehavior.Manual };

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAutoTimerVisible))]
        DismissBehavior dismissBehaviorValue = Models.DismissBehavior.Manual;

        /// <summary>
        /// The value 3000 is also the fallback when a loaded config has no AutoDismissMs.
        /// </summary>
        [ObservableProperty]
        int autoDismissMs = 3000;

        public bool IsAutoTimerVisible => DismissBehaviorValue == Models.DismissBehavior.AutoTimer;

        public static EditableOverlayDefinition FromDomain(OverlayDefinition domain)
        {
            // When ShowTrigger is null, TriggerKind becomes Manual, the string fields become empty
            // and the editable condition becomes null. TriggerConditionProperty is filled only
            // when the condition is a SimpleCondition, so other condition types leave it empty.
            var editable = new EditableOverlayDefinition
            {
                Id = domain.Id,
                Name = domain.Name,
                IsEnabled = domain.IsEnabled,
                OverlayType = domain.OverlayType,
                Priority = domain.Priority,
                CustomKey = domain.CustomKey,
                Width = domain.Width,
                Height = domain.Height,
                PositionMode = domain.PositionMode,
                AnchorPoint = domain.AnchorPoint,
                OffsetX = domain.OffsetX,
                OffsetY = domain.OffsetY,
                Grid = EditableGridDefinition.FromDomain(domain.Grid),
                StyleOverrides = domain.StyleOverrides,
                ShowTrigger = domain.ShowTrigger,
                DismissBehavior = domain.DismissBehavior,
                TriggerKind = domain.ShowTrigger?.TriggerType ?? TriggerType.Manual,
                TriggerEventName = domain.ShowTrigger?.EventName ?? string.Empty,
                TriggerConditionProperty = (domain.ShowTrigger?.Condition as SimpleCondition)?.Property ?? string.Empty,
                TriggerConditionEditable = domain.ShowTrigger?.Condition is not null
                    ? EditableConditionExpression.FromDomain(domain.ShowTrigger.Condition)
                    : null,
                DismissBehaviorValue = domain.DismissBehavior.Behavior,
                AutoDismissMs = domain.DismissBehavior.AutoDismissMs ?? 3000
            };

            // Each component is converted with null as the second argument, one editable item per
            // domain component, in order.
            foreach (var component in domain.Components)
                editable.Components.Add(EditableComponentDefinition.FromDomain(component, null));

            return editable;
        }

        /// <summary>
        /// For a NamedEvent with a blank name, EventName becomes null. For a TelemetryCondition,
        /// the editable condition wins. Without one, a property name such as "Speed" yields a
        /// SimpleCondition of the form Speed NotEquals 0, and a blank name yields a null condition.
        /// AutoDismissMs is kept only for AutoTimer; for example, Manual with 5000 stores null.
        /// </summary>
        public OverlayDefinition ToDomain()
        {
            // Reconstruct trigger from editable fields
            TriggerDefinition? trigger = TriggerKind switch
            {
                TriggerType.Manual => null,
                TriggerType.NamedEvent => new TriggerDefinition
                {
                    TriggerType = TriggerType.NamedEvent,
                    EventName = string.IsNullOrWhiteSpace(TriggerEventName) ? null : TriggerEventName
                },
                TriggerType.TelemetryCondition => new TriggerDefinition
                {
                    TriggerType = TriggerType.TelemetryCondition,
                    Condition = TriggerConditionEditable?.ToDomain()
                        ?? (string.IsNullOrWhiteSpace(TriggerConditionProperty)
                            ? null
                            : new SimpleCondition { Property = TriggerConditionProperty, Operator = ComparisonOp.NotEquals, NumericThreshold = 0 })
                },
                _ => ShowTrigger
            };

            // Reconstruct dismiss config from editable fields
            var dismiss = new DismissConfig
            {
                Behavior = DismissBehaviorValue,
                AutoDismissMs = DismissBehaviorValue == Models.DismissBehavior.AutoTimer ? AutoDismissMs : null
            };

            return new OverlayDefinition
            {
                Id = Id,
                Name = Name,
                IsEnabled = IsEnabled,
                OverlayType = OverlayType,
                Priority = Priority,
                CustomKey = CustomKey,
                Width = Width,
                Height = Height,
                PositionMode = PositionMode,
                AnchorPoint = AnchorPoint,
                OffsetX = OffsetX,
                OffsetY = OffsetY,
                Grid = Grid.ToDomain(),
                Components = this.Components.Count > 0
                    ? this.Components.Select(c => c.ToDomain()).ToList()
                    : new List<ComponentDefinition>(),
                StyleOverrides = StyleOverrides,
                ShowTrigger = trigger,
                DismissBehavior = dismiss
            };
        }
    }
}
