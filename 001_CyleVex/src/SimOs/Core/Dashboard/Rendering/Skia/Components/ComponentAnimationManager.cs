using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Manages animation controllers per component ID.
/// Tracks which components have active animations and handles event triggers.
/// </summary>
public sealed class ComponentAnimationManager
{
    private readonly Dictionary<string, AnimationController> _activeAnimations = new(StringComparer.Ordinal);

    /// <summary>
    /// Fires an event for all components that have triggers matching the event name.
    /// </summary>
    /// <param name="eventName">The event name (e.g. "OnRedline", "OnWarning").</param>
    /// <param name="components">The list of components to check for triggers.</param>
    /// <param name="depth">The current recursion depth (used for safety).</param>
    public void FireEvent(string eventName, IReadOnlyList<ComponentDefinition> components, int depth = 0)
    {
        foreach (var comp in components)
        {
            // The limit applies to the nesting depth of children; once it is exceeded, the rest of
            // this sibling list is skipped as well.
            if (depth > 16)
            {
                ComponentRenderDiagnostics.ReportNestingLimitExceeded(comp.Id, depth, 16);
                return;
            }

            if (comp.Triggers != null)
            {
                foreach (var trigger in comp.Triggers)
                {
                    // Event names match case-insensitively, but component IDs are compared with
                    // ordinal, case-sensitive matching.
                    if (string.Equals(trigger.EventName, eventName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!_activeAnimations.TryGetValue(comp.Id, out var controller))
                        {
                            controller = new AnimationController();
                            // There is one controller per component ID. Several matching triggers
                            // on one component restart the same controller, so the last matching
                            // trigger wins.
                            _activeAnimations[comp.Id] = controller;
                        }
                        controller.Start(trigger.Animation);
                    }
                }
            }

            if (comp.Children != null)
            {
                FireEvent(eventName, comp.Children, depth + 1);
            }
        }
    }

    /// <summary>
    /// Advances all active animations by <paramref name="deltaMs"/> milliseconds.
    /// Completed animations are removed.
    /// </summary>
    public void Tick(float deltaMs)
    {
        // Removal is deferred because a dictionary cannot be changed while it is being enumerated.
        // The list is only allocated on frames where something finishes.
        List<string>? toRemove = null;

        foreach (var (id, controller) in _activeAnimations)
        {
            controller.Tick(deltaMs);
            if (!controller.IsActive)
            {
                toRemove ??= new List<string>();
                toRemove.Add(id);
            }
        }

        if (toRemove != null)
        {
            foreach (var id in toRemove)
                _activeAnimations.Remove(id);
        }
    }

    /// <summary>
    /// Gets the animation controller for a specific component, or null if none active.
    /// </summary>
    public AnimationController? GetAnimation(string componentId)
        => _activeAnimations.TryGetValue(componentId, out var c) ? c : null;

    /// <summary>
    /// Returns true if any component has an active animation at this moment.
    /// </summary>
    public bool HasActiveAnimations => _activeAnimations.Count > 0;

    /// <summary>
    /// Stops all animations immediately.
    /// </summary>
    public void Reset()
    {
        foreach (var c in _activeAnimations.Values)
            c.Stop();
        _activeAnimations.Clear();
    }
}
