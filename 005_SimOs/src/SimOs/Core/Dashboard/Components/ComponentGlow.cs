#nullable enable

namespace SimOs.Core.Dashboard.Components
{
    /// <summary>
    /// Represents glow effect for gauge needle and statuses.
    /// </summary>
    public sealed record ComponentGlow
    {
        /// <summary>
        /// Blur radius for glow effect in pixels.
        /// </summary>
        public double BlurRadius { get; init; } = 7.0;

        /// <summary>
        /// Glow color (default: white).
        /// </summary>
        public string Color { get; init; } = "#FFFFFFFF";

        /// <summary>
        /// Opacity of the glow (0.0-1.0).
        /// </summary>
        public double Opacity { get; init; } = 0.65;
    }
}
