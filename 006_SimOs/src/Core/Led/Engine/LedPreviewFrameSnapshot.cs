/*
 * Holds one LED preview frame: the colors computed for a device, map, profile and revision, with
 * the input and delivery states, telemetry and evaluation times, and per-rule diagnostics.
 * IsCurrentFor lets a caller check whether a stored frame still belongs to a given context. The
 * evaluation input is passed through Snapshot when it is set and again on every read.
 */
namespace SimOs.Core.Led.Engine;

using SimOs.Models.Data.Commands.Led;

public sealed record LedPreviewContext(
    string DeviceId,
    string MapId,
    Guid ProfileId,
    long Revision);

public sealed record LedPreviewFrameSnapshot(
    LedPreviewContext Context,
    DateTimeOffset EvaluatedAt,
    DateTimeOffset? TelemetryReceivedAt,
    LedPreviewInputState InputState,
    LedPreviewDeliveryState DeliveryState,
    IReadOnlyList<RgbColor> Colors,
    LedRuleFrameDiagnostics Diagnostics)
{
    private PreviewEvaluationInput? _evaluationInput;

    internal LedRuleEngine? SchedulingEngine { get; init; }

    public TimeSpan EffectTime { get; init; }

    public PreviewEvaluationInput? EvaluationInput
    {
        // A new Snapshot is returned on each read, so changes to the returned input do not go
        // through this property back into the stored one; a null input stays null.
        get => CopyInput(_evaluationInput);
        init => _evaluationInput = CopyInput(value);
    }

    private static PreviewEvaluationInput? CopyInput(PreviewEvaluationInput? input) => input?.Snapshot();

    /// <summary>
    /// A frame counts as current only when the whole context matches, including Revision, and its
    /// input was available.
    /// </summary>
    public bool IsCurrentFor(LedPreviewContext context) =>
        Context == context &&
        InputState is LedPreviewInputState.Available;
}
