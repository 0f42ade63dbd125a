/*
 * Defines the data that goes into and out of LED preview evaluation. An immutable input record can
 * be snapshotted, and the buffer and activity event args both carry a publication version. A send
 * result pairs the colour array with that version.
 */
using SimOs.Core.Dashboard.Data;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Engine
{
    /// <summary>
    /// An immutable input for one evaluation. Snapshot copies the telemetry and the property bag.
    /// </summary>
    public sealed record PreviewEvaluationInput(
		TelemetryData Telemetry, PropertyBag Bag, PropertyRegistry Registry,
		DateTimeOffset? ReceivedAt, LedPreviewInputState State,
		TimeSpan? EffectTime = null)
	{
		/// <summary>
		/// The with expression copies the other members unchanged, so Registry, ReceivedAt, State
		/// and EffectTime stay as they are. Telemetry and Bag are replaced by their own Snapshot
		/// results, and a null Bag stays null through the ?. call.
		/// </summary>
		internal PreviewEvaluationInput Snapshot() => this with
		{
			Telemetry = Telemetry.Snapshot(),
			Bag = Bag?.Snapshot()
		};
	}

	public sealed class LedPreviewBufferChangedEventArgs : EventArgs
	{
		public LedPreviewBufferChangedEventArgs(LedMap map,
			IReadOnlyList<RgbColor> colors, long publicationVersion)
		{ Map = map; Colors = colors; PublicationVersion = publicationVersion; }
		public LedMap Map { get; }
		public IReadOnlyList<RgbColor> Colors { get; }
		public long PublicationVersion { get; }
	}

	/// <summary>Carries the rule evaluation result of a preview frame.</summary>
	public sealed class LedPreviewActivityEventArgs : EventArgs
	{
		public LedPreviewActivityEventArgs(LedRuleEvaluationResult evaluation, long publicationVersion)
		{ Evaluation = evaluation; PublicationVersion = publicationVersion; }

		public LedRuleEvaluationResult Evaluation { get; }
		public long PublicationVersion { get; }
	}

	/// <summary>
	/// As a record struct it compares Colors by array reference, not by element contents.
	/// </summary>
	public readonly record struct LedPreviewSendResult(RgbColor[] Colors, long PublicationVersion);
}
