using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Triggers;

/// <summary>
/// Evaluates conditional triggers for overlays and popups.
/// Tracks active state and fires transition callbacks for show/dismiss.
/// </summary>
public class TriggerEvaluator
{
    /// <summary>
    /// Overlays and popups keep separate sets, so an overlay and a popup may share an id without
    /// blocking each other's announcements.
    /// </summary>
    private readonly HashSet<string> _activeOverlayTriggers = new();
    private readonly HashSet<string> _activePopupTriggers = new();

    /// <summary>
    /// Raised when an overlay transitions to active (condition becomes true).
    /// Parameter is the overlay ID.
    /// </summary>
    public event Action<string>? OverlayTriggered;

    /// <summary>
    /// Raised when an overlay transitions to inactive (condition becomes false).
    /// Only fires for overlays with onTrigger dismiss behavior.
    /// Parameter is the overlay ID.
    /// </summary>
    public event Action<string>? OverlayDismissed;

    /// <summary>
    /// Raised when a popup transitions to active (condition becomes true).
    /// Parameter is the popup ID.
    /// </summary>
    public event Action<string>? PopupTriggered;

    /// <summary>
    /// Raised when a popup transitions to inactive (condition becomes false).
    /// Only fires for popups with onTrigger dismiss behavior.
    /// Parameter is the popup ID.
    /// </summary>
    public event Action<string>? PopupDismissed;

    /// <summary>
    /// Evaluates all overlay trigger definitions against the current state.
    /// Fires <see cref="OverlayTriggered"/> on activation and
    /// <see cref="OverlayDismissed"/> on deactivation (onTrigger dismiss only).
    /// </summary>
    /// <param name="overlays">All overlay definitions from the dashboard schema.</param>
    /// <param name="numericLookup">Resolves current numeric state values by key.</param>
    /// <param name="stringLookup">Resolves current string state values by key.</param>
    /// <param name="firedEvents">Event names fired this tick (for BuiltInEvent triggers).</param>
    /// <param name="previousNumericValues">Previous tick numeric values for Changed operator.</param>
    /// <param name="previousStringValues">Previous tick string values for Changed operator.</param>
    public void EvaluateOverlays(
        IReadOnlyList<OverlayDefinition> overlays,
        Func<string, double?> numericLookup,
        Func<string, string?> stringLookup,
        IReadOnlySet<string>? firedEvents = null,
        IReadOnlyDictionary<string, double>? previousNumericValues = null,
        IReadOnlyDictionary<string, string>? previousStringValues = null)
    {
        // Items are checked in list order, and each announcement runs before the next item is
        // checked. Ids are assumed unique within the list; two items with one id share one active
        // state.
        foreach (OverlayDefinition overlay in overlays)
        {
            EvaluateTrigger(overlay.Id, overlay.ShowTrigger, overlay.DismissBehavior,
                numericLookup, stringLookup, firedEvents, previousNumericValues, previousStringValues,
                _activeOverlayTriggers, OverlayTriggered, OverlayDismissed);
        }
    }

    /// <summary>
    /// Evaluates all popup trigger definitions against the current state.
    /// Fires <see cref="PopupTriggered"/> on activation and
    /// <see cref="PopupDismissed"/> on deactivation (onTrigger dismiss only).
    /// </summary>
    /// <param name="popups">All popup definitions from the dashboard schema.</param>
    /// <param name="numericLookup">Resolves current numeric state values by key.</param>
    /// <param name="stringLookup">Resolves current string state values by key.</param>
    /// <param name="firedEvents">Event names fired this tick (for BuiltInEvent triggers).</param>
    /// <param name="previousNumericValues">Previous tick numeric values for Changed operator.</param>
    /// <param name="previousStringValues">Previous tick string values for Changed operator.</param>
    public void EvaluatePopups(
        IReadOnlyList<PopupDefinition> popups,
        Func<string, double?> numericLookup,
        Func<string, string?> stringLookup,
        IReadOnlySet<string>? firedEvents = null,
        IReadOnlyDictionary<string, double>? previousNumericValues = null,
        IReadOnlyDictionary<string, string>? previousStringValues = null)
    {
        foreach (PopupDefinition popup in popups)
        {
            EvaluateTrigger(popup.Id, popup.ShowTrigger, popup.DismissBehavior,
                numericLookup, stringLookup, firedEvents, previousNumericValues, previousStringValues,
                _activePopupTriggers, PopupTriggered, PopupDismissed);
        }
    }

    /// <summary>
    /// Clears all tracked active states.
    /// </summary>
    public void Reset()
    {
        // After Reset, every item whose rule is still true is announced again on the next
        // evaluation. No dismissals are announced for items that were active.
        _activeOverlayTriggers.Clear();
        _activePopupTriggers.Clear();
    }

    private static void EvaluateTrigger(
        string id,
        TriggerDefinition? trigger,
        DismissConfig dismissConfig,
        Func<string, double?> numericLookup,
        Func<string, string?> stringLookup,
        IReadOnlySet<string>? firedEvents,
        IReadOnlyDictionary<string, double>? previousNumericValues,
        IReadOnlyDictionary<string, string>? previousStringValues,
        HashSet<string> activeSet,
        Action<string>? onTriggered,
        Action<string>? onDismissed)
    {
        // An item with no trigger is never added to or removed from the active set. Any id already
        // there stays until Reset.
        if (trigger == null)
        {
            return; // No trigger defined — not conditionally controlled
        }

        // An unknown trigger type, a Condition trigger with no condition, or a BuiltInEvent
        // trigger with no event name or no fired-events set all count as false. For an item
        // already active, that reads as its rule turning false.
        bool shouldBeActive = trigger.TriggerType switch
        {
            TriggerType.TelemetryCondition =>
                trigger.Condition != null &&
                ConditionEvaluator.Evaluate(trigger.Condition, numericLookup, stringLookup,
                    previousNumericValues, previousStringValues),

            TriggerType.NamedEvent =>
                trigger.EventName != null &&
                firedEvents != null &&
                firedEvents.Contains(trigger.EventName),

            _ => false
        };

        // Announcements happen only on edges: an item whose rule stays true across ticks fires
        // once, and one whose rule stays false fires nothing.
        bool wasActive = activeSet.Contains(id);

        if (shouldBeActive && !wasActive)
        {
            // The id joins the set before the callback runs. A handler that evaluates again during
            // the callback sees the item as active and does not announce it twice.
            activeSet.Add(id);
            onTriggered?.Invoke(id);
        }
        else if (!shouldBeActive && wasActive)
        {
            // The id leaves the active set even when the dismiss behavior is not ConditionCleared, so the
            // item can fire its show event again the next time its rule turns true. Only the
            // dismiss announcement depends on the behavior.
            activeSet.Remove(id);

            if (dismissConfig.Behavior == DismissBehavior.ConditionCleared)
            {
                onDismissed?.Invoke(id);
            }
        }
    }
}
