using System;

using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Data
{
    /// <summary>
    /// Cache of the bound-slot mask, keyed on the layout and registry instances. The mask is
    /// rebuilt only when either of them changes, so binding names are not resolved on every
    /// publish.
    /// </summary>
    public sealed class BoundSlotMaskCache
    {
        /// <summary>
        /// Serialises rebuilds only; reads go through the volatile entry without taking the lock.
        /// </summary>
        private readonly object _gate = new();
        private volatile Entry? _entry;

        /// <summary>
        /// True when any slot changed in the bag is bound by the layout, with the mask resolved
        /// against the given registry. A null layout uses the fallback mask.
        /// </summary>
        public bool HasBoundChange(DashboardLayout layout, PropertyBag bag, PropertyRegistry registry)
        {
            ArgumentNullException.ThrowIfNull(bag);
            ArgumentNullException.ThrowIfNull(registry);

            // Reads the field once so the layout, registry and mask checked and used all come from
            // the same entry.
            var entry = _entry;
            if (entry is null || !ReferenceEquals(entry.Layout, layout) || !ReferenceEquals(entry.Registry, registry))
            {
                entry = Rebuild(layout, registry);
            }

            // A layout that binds nothing gives an all-zero mask, so this returns false and no
            // redraw work runs.
            return bag.HasAnyChangedInMask(entry.Mask.AsSpan());
        }

        /// <summary>
        /// Double-checked under the lock so concurrent callers with the same inputs build the mask
        /// once.
        /// </summary>
        private Entry Rebuild(DashboardLayout layout, PropertyRegistry registry)
        {
            lock (_gate)
            {
                var current = _entry;
                if (current is not null && ReferenceEquals(current.Layout, layout) && ReferenceEquals(current.Registry, registry))
                {
                    return current; // another caller won the rebuild
                }

                // A null layout is allowed even though the parameter is not nullable; it selects
                // the speed, RPM and gear mask.
                var mask = layout is null
                    ? LayoutTelemetryBindings.BuildFallbackSlotMask(registry)
                    : LayoutTelemetryBindings.BuildBoundSlotMask(layout, registry);

                current = new Entry(layout, registry, mask);
                _entry = current;
                return current;
            }
        }

        private sealed record Entry(DashboardLayout? Layout, PropertyRegistry Registry, ulong[] Mask);
    }
}
