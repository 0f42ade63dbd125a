#nullable enable

namespace SimOs.Core.Dashboard.Components
{
    /// <summary>
    /// Represents a drop shadow for 3D effect on gauges.
    /// </summary>
    public sealed record ComponentShadow
    {
        /// <summary>
        /// Record with init-only properties: copy with a "with" expression to change a value;
        /// equality compares all five fields.
        /// </summary>
        public double OffsetX { get; init; } = 0.0;

        public double OffsetY { get; init; } = 2.0;

        public double BlurRadius { get; init; } = 4.0;

        /// <summary>
        /// Color already carries alpha, separate from Opacity.
        /// </summary>
        public string Color { get; init; } = "#80000000";

        public double Opacity { get; init; } = 0.5;
    }
}
