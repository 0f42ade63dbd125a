using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.Feeds
{
	/// <summary>
	/// Resolved per-feed renderer input rates; a 0 rate means unthrottled.
	/// </summary>
	public sealed class TelemetryFeedRates
    {
        /// <summary>Rate used when a configured value isn't one of <see cref="SupportedRatesHz"/>.</summary>
        public const int DefaultRateHz = 60;

        /// <summary>
        /// The renderer rates offered: full, half, and a third.
        /// Built with <see cref="ImmutableCollectionsMarshal"/>, which wraps the
        /// backing array in an <see cref="ImmutableArray{T}"/> without copying it.
        /// </summary>
        public static readonly ImmutableArray<int> SupportedRatesHz
            = ImmutableCollectionsMarshal.AsImmutableArray([60, 30, 20]);

        /// <summary>
        /// Normalize an arbitrary value to one of <see cref="SupportedRatesHz"/>;
        /// anything unrecognized resolves to <see cref="DefaultRateHz"/>.
        /// </summary>
        public static int Normalize(int rateHz) =>
            SupportedRatesHz.Contains(rateHz) ? rateHz : DefaultRateHz;

        /// <summary>Rate for the display renderers.</summary>
        public int DisplayRateHz { get; set; } = DefaultRateHz;

        /// <summary>Rate for the LED renderers.</summary>
        public int LedRateHz { get; set; } = DefaultRateHz;
    }
}
