/*
 * Turns per-frame telemetry and property values into overlay, popup and screen changes for the
 * current dashboard layout. SetLayout must run first: it resets all trigger state, dismisses
 * surfaces whose definitions are now disabled, keeps only enabled definitions, gathers every
 * screen's switch rules and records which properties need previous-frame values. EvaluateFrame
 * then feeds telemetry to the event detectors and builds property lookups. It runs the
 * TriggerEvaluator, whose events come back through the handlers here and become show or dismiss
 * calls on the managers. It then applies screen switch rules and finally stores this frame's
 * values for the next frame's change checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SimOs.Core.Dashboard.Triggers;

using SimOs.Core.Conditions;
using SimOs.Core.Dashboard;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Core.Dashboard.Screens;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Logging;
using SimOs.Models;

/// <summary>
/// Evaluates trigger conditions per frame and auto-shows/dismisses overlays and popups,
/// and evaluates screen switch rules to drive screen navigation.
/// </summary>
public sealed class DashboardTriggerCoordinator : IDisposable
{
    /// <summary>
    /// Read every frame and passed to the on-wheel configuration detector; a missing value is sent
    /// as 0.0.
    /// </summary>
    private const string ClutchPositionProperty = "Controller.Clutch1";

    private readonly IOverlayManager _overlayManager;
    private readonly IPopupManager _popupManager;
    private readonly IFlagIndicatorManager? _flagManager;
    private readonly TriggerEvaluator _triggerEvaluator = new();
    private readonly ScreenManager _screenManager = new();
    private readonly ComponentEventDetector _eventDetector = new();
    private readonly TelemetryEventDetector? _telemetryEventDetector;
    private readonly UltraLinkModeEventDetector? _ultraLinkEventDetector;
    private readonly OnWheelConfigurationOverlayDetector? _configurationOverlayDetector;
    private readonly ILoggerAdapter? _logger;
    /// <summary>
    /// Holds at most one target screen id, the rule switch already applied, so a matching rule is
    /// not re-applied on every frame.
    /// </summary>
    private readonly HashSet<string> _activeRuleSwitches = new();

    /// <summary>
    /// Built from enabled definitions only, so trigger events for ids outside these maps are
    /// ignored by the handlers.
    /// </summary>
    private Dictionary<string, OverlayDefinition> _overlayDefinitionsById = new();
    private Dictionary<string, PopupDefinition> _popupDefinitionsById = new();
    private IReadOnlyList<OverlayDefinition> _overlayDefinitions = Array.Empty<OverlayDefinition>();
    private IReadOnlyList<PopupDefinition> _popupDefinitions = Array.Empty<PopupDefinition>();
    private IReadOnlyList<ScreenSwitchRule> _screenSwitchRules = Array.Empty<ScreenSwitchRule>();
    /// <summary>
    /// Property names whose previous values UpdateTrackedChangeValues stores after each frame.
    /// </summary>
    private IReadOnlyList<string> _trackedChangeProperties = Array.Empty<string>();
    private DashboardLayout? _currentLayout;
    private int _screenCount;
    private bool _disposed;
    private IDashboardManager? _subscribedDashboardManager;
    /// <summary>
    /// Values from the previous evaluated frame, kept only for tracked properties and passed to the
    /// evaluator for change comparisons.
    /// </summary>
    private readonly Dictionary<string, double> _previousNumericValues = new();
    private readonly Dictionary<string, string> _previousStringValues = new();

    /// <summary>
    /// Detector callbacks read _currentLayout when they run, not when they are created, so they
    /// always see the latest layout passed to SetLayout.
    /// </summary>
    public DashboardTriggerCoordinator(
        IOverlayManager overlayManager,
        IPopupManager popupManager,
        IFlagIndicatorManager? flagManager = null,
        ILoggerAdapter? logger = null)
    {
        _overlayManager = overlayManager;
        _popupManager = popupManager;
        _flagManager = flagManager;
        _logger = logger;
        // Without a popup manager neither the telemetry nor the UltraLink detector exists, and
        // every member that uses them does nothing.
        if (popupManager != null)
        {
            _telemetryEventDetector = new TelemetryEventDetector(
                popupManager,
                flagManager,
                ResolveTelemetryPopup,
                IsTelemetryFlagSurfaceEnabled);
            _ultraLinkEventDetector = new UltraLinkModeEventDetector(
                popupManager,
                ResolveTelemetryPopup,
                overlayManager,
                () => _currentLayout?.GetOverlayDefinition(OverlayType.UltraLinkMode));
        }

        if (overlayManager != null)
        {
            _configurationOverlayDetector = new OnWheelConfigurationOverlayDetector(
                overlayManager,
                type => _currentLayout?.GetOverlayDefinition(type));
        }

        // These subscriptions route evaluator results into the show and dismiss handlers below;
        // Dispose removes them.
        _triggerEvaluator.OverlayTriggered += OnOverlayTriggered;
        _triggerEvaluator.OverlayDismissed += OnOverlayDismissed;
        _triggerEvaluator.PopupTriggered += OnPopupTriggered;
        _triggerEvaluator.PopupDismissed += OnPopupDismissed;
    }

    /// <summary>The owned screen manager instance.</summary>
    public ScreenManager ScreenManager => _screenManager;

    /// <summary>Raised when the active screen index changes.</summary>
    public event Action<int>? ScreenChanged
    {
        add => _screenManager.ScreenChanged += value;
        remove => _screenManager.ScreenChanged -= value;
    }

    public int ActiveScreenIndex => _screenManager.ActiveScreenIndex;

    /// <summary>Whether there are currently active overlays or popups.</summary>
    public bool HasActiveSurfaces =>
        _popupManager?.HasActivePopups == true ||
        _overlayManager?.IsOverlayVisible == true;

    /// <summary>
    /// Either detector may be absent; each missing one is skipped.
    /// </summary>
    public void AttachUltraLinkDevice(SimOs.Core.Devices.Core.IUsbDeviceAdapter adapter, SimOs.Core.Devices.Persistence.DeviceSettings? settings = null)
    {
        _ultraLinkEventDetector?.AttachDevice(adapter, settings);
        _configurationOverlayDetector?.AttachDevice(adapter);
    }

    /// <summary>
    /// Returns an already completed task when there is no UltraLink detector.
    /// </summary>
    public Task AttachUltraLinkModeNamesAsync(SimOs.Core.Devices.Persistence.IDevicePersistence persistence, Guid deviceId)
        => _ultraLinkEventDetector?.AttachModeNamesAsync(persistence, deviceId) ?? Task.CompletedTask;

    public event Action<IReadOnlyList<IReadOnlyList<string>>>? UltraLinkModeNamesChanged
    {
        // Without an UltraLink detector the handler is dropped and will never be raised.
        add
        {
            if (_ultraLinkEventDetector is not null)
            {
                _ultraLinkEventDetector.ModeNamesChanged += value;
            }
        }
        remove
        {
            if (_ultraLinkEventDetector is not null)
            {
                _ultraLinkEventDetector.ModeNamesChanged -= value;
            }
        }
    }

    public event Action<IReadOnlyList<IReadOnlyList<string>>>? UltraLinkModeValueLinksChanged
    {
        add
        {
            if (_ultraLinkEventDetector is not null)
            {
                _ultraLinkEventDetector.ModeValueLinksChanged += value;
            }
        }
        remove
        {
            if (_ultraLinkEventDetector is not null)
            {
                _ultraLinkEventDetector.ModeValueLinksChanged -= value;
            }
        }
    }

    public void SetUltraLinkModeNames(IReadOnlyList<IReadOnlyList<string>> modeNames)
        => _ultraLinkEventDetector?.SetModeNames(modeNames);

    /// <summary>
    /// Unsubscribes from any earlier manager first, so only one manager drives SetLayout; passing
    /// the same manager twice still leaves a single subscription.
    /// </summary>
    public void SubscribeLayoutChanges(IDashboardManager dashboardManager)
    {
        ArgumentNullException.ThrowIfNull(dashboardManager);

        if (_subscribedDashboardManager is not null)
        {
            _subscribedDashboardManager.LayoutChanged -= SetLayout;
        }

        _subscribedDashboardManager = dashboardManager;
        _subscribedDashboardManager.LayoutChanged += SetLayout;
    }

    public void SetLayout(DashboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // State from the old layout is cleared first, so previous values and an applied rule
        // switch cannot carry over into the new one.
        _triggerEvaluator.Reset();
        _screenManager.Reset();
        _eventDetector.Reset();
        _activeRuleSwitches.Clear();
        _previousNumericValues.Clear();
        _previousStringValues.Clear();

        // Runs against the incoming layout before the enabled lists are replaced.
        DismissDisabledDefinitions(layout);

        // A null overlay list becomes empty; Popups and Screens are read directly.
        _overlayDefinitions = layout.OverlayDefinitions?
            .Where(overlay => overlay.IsEnabled)
            .ToList() ?? [];
        _popupDefinitions = layout.Popups
            .Where(popup => popup.IsEnabled)
            .ToList();
        // Ids must be unique within each list; a duplicate makes ToDictionary throw after the
        // filtered lists have already been replaced.
        _overlayDefinitionsById = _overlayDefinitions.ToDictionary(o => o.Id);
        _popupDefinitionsById = _popupDefinitions.ToDictionary(p => p.Id);
        _currentLayout = layout;
        _screenCount = layout.Screens.Count;

        // Collect all screen switch rules from all screens
        var allRules = new List<ScreenSwitchRule>();
        // Rules keep screen order, which decides ties in EvaluateScreenSwitchRules.
        foreach (var screen in layout.Screens)
        {
            if (screen.SwitchRules != null && screen.SwitchRules.Count > 0)
            {
                allRules.AddRange(screen.SwitchRules);
            }
        }

        _screenSwitchRules = allRules;
        // Only properties used with Changed or ChangedByMoreThan in show triggers need previous
        // values; matching ignores case.
        var trackedProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var overlay in _overlayDefinitions)
        {
            CollectChangeTrackedProperties(overlay.ShowTrigger?.Condition, trackedProperties);
        }

        foreach (var popup in _popupDefinitions)
        {
            CollectChangeTrackedProperties(popup.ShowTrigger?.Condition, trackedProperties);
        }

        // Example: an overlay triggered on Changed "Gear" and a popup triggered on Changed "gear"
        // yield one tracked entry, because the set ignores case.
        _trackedChangeProperties = trackedProperties.ToArray();
    }

    /// <summary>
    /// Evaluates all trigger conditions for the current frame and fires
    /// show/dismiss callbacks on <see cref="IOverlayManager"/> and <see cref="IPopupManager"/>.
    /// Also evaluates screen switch rules and signals the <see cref="ScreenManager"/>.
    /// </summary>
    public void EvaluateFrame(TelemetryData telemetry, PropertyBag bag, PropertyRegistry registry)
    {
        // A null telemetry frame skips everything, including storing previous values.
        if (_disposed || telemetry.IsNull)
        {
            return;
        }
        _telemetryEventDetector?.ProcessTelemetry(telemetry);

        var numericLookup = ConditionEvaluator.CreateNumericLookup(bag, registry);
        var stringLookup = ConditionEvaluator.CreateStringLookup(bag, registry);

        _ultraLinkEventDetector?.ProcessFrame(numericLookup, registry);
        // Example: if Controller.Clutch1 has no numeric value, the detector receives 0.0.
        _configurationOverlayDetector?.ProcessFrame(numericLookup(ClutchPositionProperty) ?? 0.0);

        // Detect component events from telemetry
        IReadOnlySet<string> events = new HashSet<string>(
            _eventDetector.DetectEvents(telemetry),
            StringComparer.OrdinalIgnoreCase);

        if (_overlayDefinitions.Count > 0)
        {
            // The previous-value dictionaries still hold the last frame here, because they are
            // only updated after all evaluation.
            _triggerEvaluator.EvaluateOverlays(_overlayDefinitions, numericLookup, stringLookup, events, _previousNumericValues, _previousStringValues);
        }
        if (_popupDefinitions.Count > 0)
        {
            _triggerEvaluator.EvaluatePopups(_popupDefinitions, numericLookup, stringLookup, events, _previousNumericValues, _previousStringValues);
        }

        // Evaluate screen switch rules
        EvaluateScreenSwitchRules(numericLookup, stringLookup);
        // Must stay last so Changed and ChangedByMoreThan compare against the prior frame; on the
        // first frame after a reset the dictionaries are empty.
        UpdateTrackedChangeValues(numericLookup, stringLookup);
    }

    /// <summary>
    /// Runs only the UltraLink and configuration detectors, without trigger, popup, event or screen
    /// rule evaluation, and returns whether any popup or overlay is showing, even after disposal.
    /// </summary>
    public bool EvaluateUltraLinkFrame(PropertyBag bag, PropertyRegistry registry)
    {
        if (_disposed)
        {
            return HasActiveSurfaces;
        }

        var numericLookup = ConditionEvaluator.CreateNumericLookup(bag, registry);
        _ultraLinkEventDetector?.ProcessFrame(numericLookup, registry);
        _configurationOverlayDetector?.ProcessFrame(numericLookup(ClutchPositionProperty) ?? 0.0);
        return HasActiveSurfaces;
    }

    /// <summary>
    /// Resets all trigger state.
    /// </summary>
    public void Reset()
    {
        _triggerEvaluator.Reset();
        _screenManager.Reset();
        _eventDetector.Reset();
        _activeRuleSwitches.Clear();
        _previousNumericValues.Clear();
        _previousStringValues.Clear();
    }

    /// <summary>
    /// Kept apart from Reset: this clears detector state and any shown flag, not trigger or screen
    /// state.
    /// </summary>
    public void ResetTelemetryEvents()
    {
        _telemetryEventDetector?.Reset();
        _ultraLinkEventDetector?.Reset();
        _flagManager?.ClearFlag();
    }

    /// <summary>
    /// Safe to call twice; after it EvaluateFrame returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _ultraLinkEventDetector?.Dispose();
        _configurationOverlayDetector?.Dispose();
        if (_subscribedDashboardManager is not null)
        {
            _subscribedDashboardManager.LayoutChanged -= SetLayout;
            _subscribedDashboardManager = null;
        }
        _triggerEvaluator.OverlayTriggered -= OnOverlayTriggered;
        _triggerEvaluator.OverlayDismissed -= OnOverlayDismissed;
        _triggerEvaluator.PopupTriggered -= OnPopupTriggered;
        _triggerEvaluator.PopupDismissed -= OnPopupDismissed;
    }

    private void OnOverlayTriggered(string overlayId)
    {
        if (_overlayManager is null || !_overlayDefinitionsById.TryGetValue(overlayId, out var def))
        {
            return;
        }

        try
        {
            // Example: an AutoTimer overlay with no AutoDismissMs gets 2000 ms; any other
            // behaviour gets null and no timer.
            var autoDismissMs = def.DismissBehavior.Behavior == DismissBehavior.AutoTimer
                ? def.DismissBehavior.AutoDismissMs ?? 2000
                : (int?)null;
            var state = new SimpleValueOverlayState
            {
                DefinitionId = overlayId,
                Type = def.OverlayType,
                Title = def.Name,
                Value = string.Empty,
                Priority = def.Priority,
                AutoDismissMs = autoDismissMs
            };
            // Exceptions are logged, not rethrown, so one failing overlay does not break the
            // evaluator's loop.
            _overlayManager.ShowOverlay(state);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Error showing triggered overlay '{overlayId}': {ex.Message}");
        }
    }

    private void OnOverlayDismissed(string overlayId)
    {
        if (_overlayManager is null || !_overlayDefinitionsById.TryGetValue(overlayId, out var def))
        {
            return;
        }

        try
        {
            // Passes the definition's OverlayType rather than its id.
            _overlayManager.DismissOverlay(def.OverlayType);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Error dismissing overlay '{overlayId}': {ex.Message}");
        }
    }

    private void OnPopupTriggered(string popupId)
    {
        if (_popupManager is null || !_popupDefinitionsById.TryGetValue(popupId, out var def))
        {
            return;
        }

        try
        {
            // Popups default to 3000 ms under AutoTimer, unlike the 2000 ms overlay default.
            var autoDismissMs = def.DismissBehavior.Behavior == DismissBehavior.AutoTimer
                ? def.DismissBehavior.AutoDismissMs ?? 3000
                : (int?)null;
            // The definition id doubles as the popup id, so OnPopupDismissed can pass it straight
            // back.
            var popup = new ActivePopup
            {
                Id = popupId,
                DefinitionId = popupId,
                Type = def.PopupType,
                Priority = def.Priority,
                Title = def.Name,
                IsAlertBanner = def.IsAlertBanner,
                DurationMs = autoDismissMs
            };
            _popupManager.ShowPopup(popup);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Error showing triggered popup '{popupId}': {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the other handlers it does not check the definition map, so dismissal still goes
    /// through after the definition is gone.
    /// </summary>
    private void OnPopupDismissed(string popupId)
    {
        if (_popupManager is null)
        {
            return;
        }

        try
        {
            _popupManager.DismissPopup(popupId);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Error dismissing popup '{popupId}': {ex.Message}");
        }
    }

    /// <summary>
    /// Popups are dismissed by definition id, the flag is cleared only when a flag definition
    /// exists and is disabled, and active overlays are dismissed by type when their definition id
    /// matches a disabled one exactly.
    /// </summary>
    private void DismissDisabledDefinitions(DashboardLayout layout)
    {
        if (_popupManager is not null)
        {
            foreach (PopupDefinition popup in layout.Popups.Where(popup => !popup.IsEnabled))
            {
                _popupManager.DismissPopupsByDefinitionId(popup.Id);
            }
        }

        if (_flagManager is not null && layout.GetPopupDefinition(PopupType.Flag) is { IsEnabled: false })
        {
            _flagManager.ClearFlag();
        }

        if (_overlayManager is null || layout.OverlayDefinitions is null)
        {
            return;
        }

        HashSet<string> disabledIds = layout.OverlayDefinitions
            .Where(overlay => !overlay.IsEnabled)
            .Select(overlay => overlay.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var overlay in _overlayManager.ActiveOverlays)
        {
            if (overlay.DefinitionId is not null && disabledIds.Contains(overlay.DefinitionId))
            {
                _overlayManager.DismissOverlay(overlay.Type);
            }
        }
    }

    /// <summary>
    /// Callback for the detectors: with no matching definition the popup passes unchanged, an
    /// enabled definition yields a copy stamped with its DefinitionId, and a disabled one returns
    /// null.
    /// </summary>
    private ActivePopup? ResolveTelemetryPopup(ActivePopup popup)
    {
        PopupDefinition? definition = _currentLayout?.GetPopupDefinition(popup.Type);
        if (definition is null)
        {
            return popup;
        }

        return definition.IsEnabled
            ? popup with { DefinitionId = definition.Id }
            : null;
    }

    /// <summary>
    /// False only when the layout has a flag definition that is disabled; with no layout or no flag
    /// definition it returns true.
    /// </summary>
    private bool IsTelemetryFlagSurfaceEnabled()
        => _currentLayout?.GetPopupDefinition(PopupType.Flag) is not { IsEnabled: false };

    /// <summary>
    /// Evaluates screen switch rules against the current property state and
    /// tells the <see cref="ScreenManager"/> to perform a rule-driven switch
    /// if a higher-priority rule matches.
    /// </summary>
    private void EvaluateScreenSwitchRules(Func<string, double?> numericLookup, Func<string, string> stringLookup)
    {
        // With zero or one screen there is nothing to switch to.
        if (_screenCount <= 1 || _screenSwitchRules.Count == 0)
        {
            return;
        }

        // Find the highest-priority rule whose condition matches
        ScreenSwitchRule? matchingRule = null;
        int highestPriority = int.MinValue;

        foreach (var rule in _screenSwitchRules)
        {
            // The condition is evaluated only for rules that beat the current best, and the strict
            // comparison keeps the earliest of equal priorities; example: A(1, true), B(5, false),
            // C(5, true), D(5, true) picks C.
            if (rule.Priority > highestPriority &&
                ConditionEvaluator.Evaluate(rule.Condition, numericLookup, stringLookup))
            {
                matchingRule = rule;
                highestPriority = rule.Priority;
            }
        }

        if (matchingRule != null)
        {
            // Only apply if this rule hasn't already been applied
            if (!_activeRuleSwitches.Contains(matchingRule.TargetScreenId))
            {
                int targetIndex = FindScreenIndex(matchingRule.TargetScreenId);
                // A target id absent from the layout is ignored and the recorded switch stays as
                // it was.
                if (targetIndex >= 0)
                {
                    _activeRuleSwitches.Clear();
                    _activeRuleSwitches.Add(matchingRule.TargetScreenId);
                    _screenManager.ApplyRuleSwitch(targetIndex, _screenCount);
                }
            }
        }
        else
        {
            // No rule is active — clear the rule switch if any was previously set
            if (_activeRuleSwitches.Count > 0)
            {
                _activeRuleSwitches.Clear();
                _screenManager.ClearRuleSwitch();
            }
        }
    }

    /// <summary>
    /// Finds the 0-based screen index for a given screen ID from the current layout.
    /// </summary>
    private int FindScreenIndex(string screenId)
    {
        // Linear scan with exact, case-sensitive id matching; -1 means no layout or no match.
        if (_currentLayout == null)
        {
            return -1;
        }

        var screens = _currentLayout.Screens;
        for (int i = 0; i < screens.Count; i++)
        {
            if (screens[i].Id == screenId)
            {
                return i;
            }
        }

        return -1;
    }

    private static void CollectChangeTrackedProperties(
        ConditionExpression? expression,
        HashSet<string> properties)
    {
        // Recurses through compound and negated conditions; a null expression or any other
        // condition type adds nothing.
        switch (expression)
        {
            case SimpleCondition { Operator: ComparisonOp.Changed or ComparisonOp.ChangedByMoreThan } simpleCondition:
                properties.Add(simpleCondition.Property);
                break;
            case CompoundCondition compoundCondition:
                foreach (var child in compoundCondition.Conditions)
                {
                    CollectChangeTrackedProperties(child, properties);
                }
                break;
            case NotCondition notCondition:
                CollectChangeTrackedProperties(notCondition.Inner, properties);
                break;
        }
    }

    private void UpdateTrackedChangeValues(
        Func<string, double?> numericLookup,
        Func<string, string?> stringLookup)
    {
        foreach (var propertyName in _trackedChangeProperties)
        {
            // Numeric values win; a string is stored only when there is no numeric value. Example:
            // "Gear" at 3 goes to the numeric store, and if both lookups return null the old
            // stored value is kept.
            double? numericValue = numericLookup(propertyName);
            if (numericValue.HasValue)
            {
                _previousNumericValues[propertyName] = numericValue.Value;
                continue;
            }

            string? stringValue = stringLookup(propertyName);
            if (stringValue is not null)
            {
                _previousStringValues[propertyName] = stringValue;
            }
        }
    }
}
