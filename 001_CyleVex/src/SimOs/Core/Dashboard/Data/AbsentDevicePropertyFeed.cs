using System;
using System.Linq;

namespace SimOs.Core.Dashboard.Data
{
    /// <summary>
    /// Property feed that stands in for an absent device: it pins the connection and mode
    /// properties of the controller, device and UltraLink feeds at their absent-device values
    /// and clears their string properties, leaving every other property untouched.
    /// </summary>
    public sealed class AbsentDevicePropertyFeed : IDashboardPropertyFeed
    {
        /// <summary>Shared instance; the feed is stateless.</summary>
        public static AbsentDevicePropertyFeed Instance { get; } = new AbsentDevicePropertyFeed();

        /// <summary>
        /// The provider holds no reference to the registry; slots are resolved once here, so a
        /// provider built against one registry must not be used with a bag from another.
        /// </summary>
        public IPropertyProvider CreateProvider(
            DashboardPropertyFeedKind kind,
            PropertyRegistry registry,
            bool applyCurrentContext)
        {
            // Kind is checked only by the switch below, so an unknown kind throws only after the
            // registry check has passed.
            ArgumentNullException.ThrowIfNull(registry);

            // Each call builds a new provider; nothing is shared between providers, so callers may
            // create one per feed and per registry.
            return kind switch
            {
                DashboardPropertyFeedKind.Controller => new FixedValues(
                    registry,
                    numeric: [("Controller.Connected", 0d)],
                    clearedStrings: []),
                DashboardPropertyFeedKind.Device => new FixedValues(
                    registry,
                    numeric: [("Device.Connected", 0d)],
                    clearedStrings: []),
                DashboardPropertyFeedKind.UltraLink => new FixedValues(
                    registry,
                    numeric:
                    [
                        ("UltraLink.Encoder", -1d),
                        ("UltraLink.ModeIndex", -1d),
                        ("UltraLink.ModeCount", 0d),
                        ("UltraLink.HasModeValue", 0d),
                        ("UltraLink.ModeValue", 0d),
                        ("UltraLink.ConfigMode", 0d),
                        ("UltraLink.ConfigEditPending", 0d),
                        ("UltraLink.StagedBitePoint", 0d)
                    ],
                    clearedStrings: ["UltraLink.ModeName", "UltraLink.ModeValueSource", "UltraLink.StagedClutchMode"]),
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
            };
        }

        /// <summary>
        /// Provider that writes the given fixed values on every update. Names the registry does
        /// not resolve are skipped; string slots are cleared.
        /// </summary>
        private sealed class FixedValues : IPropertyProvider
        {
            /// <summary>
            /// Slot and value pairs for names the registry resolved, kept in the order given; later
            /// duplicates of a slot overwrite earlier ones on each update.
            /// </summary>
            private readonly (int Slot, double Value)[] _numeric;
            private readonly int[] _clearedStrings;

            public FixedValues(PropertyRegistry registry, (string Name, double Value)[] numeric, string[] clearedStrings)
            {
                // Unresolved names give a negative slot and are dropped here, so an update never
                // writes to an invalid slot.
                _numeric = numeric
                    .Select(entry => (Slot: registry.GetSlot(entry.Name), entry.Value))
                    .Where(entry => entry.Slot >= 0)
                    .ToArray();
                _clearedStrings = clearedStrings
                    .Select(registry.GetSlot)
                    .Where(slot => slot >= 0)
                    .ToArray();
            }

            /// <summary>
            /// Writes the same values on every call, so a consumer that only tracks changes sees
            /// them once and then no further change.
            /// </summary>
            public void Update(PropertyBag bag)
            {
                foreach (var (slot, value) in _numeric)
                {
                    bag.SetNumeric(slot, value);
                }

                foreach (var slot in _clearedStrings)
                {
                    bag.SetString(slot, null);
                }
            }
        }
    }
}
