/*
 * Stands in as a preview source that never reports data. Each read builds fresh null-flagged
 * telemetry, and CurrentInput adds an empty bag from one shared empty registry, no receive time
 * and Unavailable state.
 */
using SimOs.Models;

namespace SimOs.Core.Led.Engine
{
    /// <summary>Used when no telemetry source is provided. Always returns a null telemetry.</summary>
    public sealed class IdlePreviewTelemetrySource : IPreviewEvaluationSource, IPreviewTelemetrySource
    {
        private static readonly SimOs.Core.Dashboard.Data.PropertyRegistry IdleRegistry = SimOs.Core.Dashboard.Data.PropertyRegistry.Build(Array.Empty<SimOs.Core.Dashboard.Data.PropertyMetadata>());

        public TelemetryData Current => new() { IsNull = true };

        public PreviewEvaluationInput CurrentInput =>
            new(new TelemetryData { IsNull = true }, IdleRegistry.CreateBag(), IdleRegistry, null, LedPreviewInputState.Unavailable);

        /// <summary>
        /// Empty accessors discard every handler, so FrameChanged never fires.
        /// </summary>
        public event EventHandler? FrameChanged { add { } remove { } }
    }
}
