/*
 * Listens to PropertyChangeForHistory on tracked TrackableObject models and forwards each change
 * to a HistoryThrottle. Each change goes with the delay from that model's ThrottleProfile, a
 * readable label, and a setter that reapplies a value through reflection while the model's
 * recording is suppressed. Each model gets a generated id from a ConditionalWeakTable, and that id
 * prefixes the throttle keys so Untrack can commit just that model's pending edits. Changes are
 * ignored during history replay, for untracked senders, and whenever the optional
 * shouldIgnoreChange returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Actions;

namespace SimOs.Controls.Designer.Services
{
    /// <summary>
    /// Observes <see cref="TrackableObject"/> instances and feeds property changes
    /// through <see cref="HistoryThrottle"/> into the designer's history service.
    /// </summary>
    public sealed class InspectorHistoryBridge : IDisposable
    {
        private readonly HistoryThrottle _throttle;
        private readonly Func<bool>? _shouldIgnoreChange;
        /// <summary>
        /// _tracked holds models strongly until they are untracked. _modelIds only attaches an id
        /// to each instance for as long as that instance lives.
        /// </summary>
        private readonly Dictionary<TrackableObject, ThrottleProfile> _tracked = new();
        private readonly ConditionalWeakTable<TrackableObject, string> _modelIds = new();
        private bool _disposed;

        public InspectorHistoryBridge(HistoryThrottle throttle, Func<bool>? shouldIgnoreChange = null)
        {
            _throttle = throttle ?? throw new ArgumentNullException(nameof(throttle));
            _shouldIgnoreChange = shouldIgnoreChange;
        }

        /// <summary>
        /// Begin observing a model's property changes. Safe to call repeatedly for the same model.
        /// </summary>
        public void Track(TrackableObject model, ThrottleProfile? profile = null)
        {
            if (_disposed) return;
            if (_tracked.ContainsKey(model)) return;

            profile ??= new ThrottleProfile();
            _tracked[model] = profile;
            model.PropertyChangeForHistory += OnPropertyChange;
        }

        /// <summary>
        /// Stop observing a model. Flushes any pending throttled edits first so history
        /// doesn't lose the final value.
        /// </summary>
        public void Untrack(TrackableObject model)
        {
            // Unsubscribing before committing means the committed setters cannot feed new changes
            // back into this bridge.
            if (!_tracked.Remove(model)) return;
            model.PropertyChangeForHistory -= OnPropertyChange;
            _throttle.CommitModel(GetModelId(model));
        }

        public void UntrackAll()
        {
            // The keys are copied first because Untrack removes entries from the dictionary being
            // walked.
            foreach (TrackableObject model in _tracked.Keys.ToList())
            {
                Untrack(model);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            UntrackAll();
        }

        private void OnPropertyChange(object? sender, string property, object? oldVal, object? newVal)
        {
            if (_throttle.IsReplaying) return;
            if (sender is not TrackableObject model) return;
            if (!_tracked.TryGetValue(model, out ThrottleProfile? profile)) return;
            if (_shouldIgnoreChange?.Invoke() == true) return;

            string modelId = GetModelId(model);
            TimeSpan throttle = profile.GetThrottleFor(property);
            string label = BuildLabel(model, property);

            // Values are boxed as object? so every property goes through the same generic path,
            // whatever its type.
            _throttle.OnPropertyChanged<object?>(
                modelId: modelId,
                propertyName: property,
                oldValue: oldVal,
                newValue: newVal,
                throttle: throttle,
                setter: v =>
                {
                    // Recording is suppressed so that undo or redo applying a value does not
                    // produce a new history entry. A property name that is not a public instance
                    // property sets nothing.
                    using (model.SuppressRecording())
                    {
                        PropertyInfo? pi = model.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);
                        if (pi == null) return;
                        pi.SetValue(model, v);
                    }
                },
                label: label);
        }

        private string GetModelId(TrackableObject model)
        {
            // The id is created on first use for each instance and then stays the same, which
            // keeps that model's throttle keys stable.
            return _modelIds.GetValue(model, static _ => Guid.CreateVersion7().ToString());
        }

        /// <summary>
        /// For example, "Change Opacity", or "Change Opacity on \"Gauge 1\"" when the model is also
        /// a designer item.
        /// </summary>
        private static string BuildLabel(TrackableObject model, string property)
        {
            if (model is not IDesignerItem designerItem)
            {
                return $"Change {property}";
            }
            return $"Change {property} on \"{designerItem.DisplayName}\"";
        }
    }
}
