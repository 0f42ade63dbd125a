using System;
using System.Collections.Generic;

namespace SimOs.Controls.Designer.Services
{
    /// <summary>
    /// Per-property throttle configuration for <see cref="HistoryThrottle"/>.
    /// Lets the inspector/caller tune how long succeeding edits to the same field
    /// coalesce into one undoable action. A throttle of <see cref="TimeSpan.Zero"/>
    /// disables coalescing — every change is recorded immediately.
    /// </summary>
    public sealed class ThrottleProfile
    {
        private readonly Dictionary<string, TimeSpan> _overrides = new(StringComparer.Ordinal);

        public TimeSpan Default { get; init; } = EditThrottles.InputCommit;

        /// <summary>
        /// Registers an override throttle for a specific property. Returns this for chaining.
        /// </summary>
        public ThrottleProfile WithOverride(string property, TimeSpan throttle)
        {
            // A later override for the same property replaces the earlier one.
            _overrides[property] = throttle;
            return this;
        }

        public TimeSpan GetThrottleFor(string property)
        {
            return _overrides.TryGetValue(property, out TimeSpan value) ? value : Default;
        }
    }
}
