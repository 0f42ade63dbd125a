namespace SimOs.Core.Diagnostics.Devices;

/// <summary>One plain-words line on the device card: what was just observed when it
/// differs from what was commanded, and the number behind it.</summary>
/// <param name="Label">What the line is about ("Air circuit").</param>
/// <param name="Value">The figure it reports ("0 psi while 27 PSI was commanded").</param>
/// <param name="Status">Matches the checks detail lines and the subsystem rows.</param>
public sealed record DiagnosticCardFact(string Label, string Value, DiagnosticCheckStatus Status);

/// <summary>One check's verdict and the reading behind it: what the check found, in the
/// sentences the operator sees.</summary>
/// <param name="Status">The verdict for this check.</param>
/// <param name="Reading">A sentence naming the values behind the verdict, never the bare
/// traffic.</param>
/// <param name="Series">The values across the recent window, for the check's chart.</param>
/// <param name="Certainty">Certain by default; a result may say Approximate when its figures
/// are not exact.</param>
public sealed record DiagnosticCheckResult(
    DiagnosticCheckStatus Status,
    string Reading,
    IReadOnlyList<DiagnosticSample> Series,
    DiagnosticCertainty Certainty = DiagnosticCertainty.Certain)
{
    /// <summary>A reading with no series of its own (a single fact about the moment).</summary>
    public static DiagnosticCheckResult Of(DiagnosticCheckStatus status, string reading) =>
        new(status, reading, Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain);

    /// <summary>The figure this check's cell shows when the subsystem is closed. Null when the
    /// check has nothing to show.</summary>
    public string? ShortReading { get; init; }

    /// <summary>The one-word name of what the cell figure measures.</summary>
    public string? SignalCaption { get; init; }

    /// <summary>Plain words on the device card: for example, what the air circuit is
    /// returning against what was commanded (the figures live here, not on the checks).</summary>
    public IReadOnlyList<DiagnosticCardFact>? CardFacts { get; init; }
}
