namespace SimOs.Models
{
    /// <summary>
    /// The current state of one resource: how much is left, how fast it is
    /// being spent, and how long it will hold out.
    /// </summary>
    public readonly record struct ConsumableState
    {
        /// <summary>
        /// Parameter names match the property names so the positional Deconstruct below lines up
        /// with this constructor.
        /// </summary>
        public ConsumableState(
            ConsumableKind Kind,
            float Level,
            float Capacity,
            float PerLapUsage,
            float PerLapStdDev,
            float LapsRemaining,
            float Reserve,
            float NeededToTarget,
            bool LowWarning,
            bool Constrained)
        {
            this.Kind = Kind;
            this.Level = Level;
            this.Capacity = Capacity;
            this.PerLapUsage = PerLapUsage;
            this.PerLapStdDev = PerLapStdDev;
            this.LapsRemaining = LapsRemaining;
            this.Reserve = Reserve;
            this.NeededToTarget = NeededToTarget;
            this.LowWarning = LowWarning;
            this.Constrained = Constrained;
        }

        public ConsumableKind Kind { get; init; }

        /// <summary>Amount left, in the same units as Capacity.</summary>
        public float Level { get; init; }

        public float Capacity { get; init; }

        /// <summary>Expected use per lap.</summary>
        public float PerLapUsage { get; init; }

        /// <summary>
        /// Spread of per-lap use, in the same units as PerLapUsage.
        /// </summary>
        public float PerLapStdDev { get; init; }

        /// <summary>How many laps Level covers at PerLapUsage.</summary>
        public float LapsRemaining { get; init; }

        /// <summary>Reserve, in the same units as Level.</summary>
        public float Reserve { get; init; }

        /// <summary>Amount still needed to reach the target; 0 when it is all on board.</summary>
        public float NeededToTarget { get; init; }

        /// <summary>
        /// Set by the producer; nothing here derives it from Level or Reserve.
        /// </summary>
        public bool LowWarning { get; init; }

        /// <summary>
        /// True when this resource is a binding constraint on the stint.
        /// </summary>
        public bool Constrained { get; init; }

        /// <summary>
        /// Output order must match the constructor's parameter order, so positional deconstruction
        /// round-trips a value.
        /// </summary>
        public void Deconstruct(
            out ConsumableKind Kind,
            out float Level,
            out float Capacity,
            out float PerLapUsage,
            out float PerLapStdDev,
            out float LapsRemaining,
            out float Reserve,
            out float NeededToTarget,
            out bool LowWarning,
            out bool Constrained)
        {
            Kind = this.Kind;
            Level = this.Level;
            Capacity = this.Capacity;
            PerLapUsage = this.PerLapUsage;
            PerLapStdDev = this.PerLapStdDev;
            LapsRemaining = this.LapsRemaining;
            Reserve = this.Reserve;
            NeededToTarget = this.NeededToTarget;
            LowWarning = this.LowWarning;
            Constrained = this.Constrained;
        }
    }
}
