namespace SimOs.Models
{
    /// <summary>
    /// Every simulated resource, grouped so the renderer can treat fuel, energy
    /// and tyre readouts uniformly.
    /// </summary>
    public readonly struct ConsumableSet
    {
        public ConsumableSet(
            ConsumableState? fuel,
            ConsumableState? energy,
            ConsumableState? tire,
            ConsumableState? virtualEnergy)
        {
            Fuel = fuel;
            Energy = energy;
            Tire = tire;
            VirtualEnergy = virtualEnergy;
        }

        public ConsumableState? Fuel { get; }
        public ConsumableState? Energy { get; }
        public ConsumableState? Tire { get; }
        public ConsumableState? VirtualEnergy { get; }

        /// <summary>True when the simulation has any consumable data at all.</summary>
        public bool HasAny => Fuel.HasValue || Energy.HasValue || Tire.HasValue || VirtualEnergy.HasValue;

        /// <summary>
        /// The constrained resource with the fewest laps remaining — the one
        /// that runs out first. Null when no resource is constrained.
        /// </summary>
        public ConsumableState? StintLimiting
        {
            get
            {
                ConsumableState? best = null;
                foreach (var c in this)
                {
                    // A resource with 0 or negative laps remaining is ignored, so an exhausted or
                    // unknown estimate never wins as the limiting one.
                    if (!c.Constrained || c.LapsRemaining <= 0f) continue;
                    // The strict less-than keeps the earlier resource on a tie, so enumeration
                    // order (fuel, energy, tire, virtual energy) breaks ties.
                    if (best == null || c.LapsRemaining < best.Value.LapsRemaining)
                        best = c;
                }
                return best;
            }
        }

        public bool TryGet(ConsumableKind kind, out ConsumableState state)
        {
            ConsumableState? value = kind switch
            {
                ConsumableKind.Fuel => Fuel,
                ConsumableKind.Energy => Energy,
                ConsumableKind.Tire => Tire,
                ConsumableKind.VirtualEnergy => VirtualEnergy,
                _ => null,
            };
            // An absent or unknown kind yields a default state and false; read state only when
            // this returns true.
            state = value.GetValueOrDefault();
            return value.HasValue;
        }

        /// <summary>Iterate the resources that are present.</summary>
        public Enumerator GetEnumerator() => new(this);

        /// <summary>
        /// Zero-allocation enumerator over ConsumableSet.
        /// </summary>
        public struct Enumerator
        {
            private readonly ConsumableSet _set;
            private int _index;
            public Enumerator(ConsumableSet set) { _set = set; _index = -1; Current = default; }
            public ConsumableState Current { get; private set; }
            public bool MoveNext()
            {
                // The index order here fixes the order every caller sees, including the tie order
                // in StintLimiting; absent resources are skipped, not returned as defaults.
                while (++_index < 4)
                {
                    var next = _index switch
                    {
                        0 => _set.Fuel,
                        1 => _set.Energy,
                        2 => _set.Tire,
                        3 => _set.VirtualEnergy,
                        _ => null,
                    };
                    if (next.HasValue)
                    {
                        Current = next.Value;
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
