/*
 * Declares the reasons an LED contribution may or may not be applied in a preview, and an
 * evaluation source that extends the preview telemetry source with a current evaluation input.
 */
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Presets;
using SimOs.Core.Led.Profiles;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Engine;

public enum LedContributionReason
{
    Inactive,
    UnavailableTelemetry,
    StaleTelemetry,
    WaitingTurn,
    Unsupported,
    OutsideTarget,
    Excluded,
    Unresolved,
    Transparent,
    OffPhase,
    ZeroMix,
    DisabledGroup,
    Applied,
    RenderFailed
}

public interface IPreviewEvaluationSource : IPreviewTelemetrySource
{
    PreviewEvaluationInput CurrentInput { get; }
}
