namespace SimOs.Controls;

/// <summary>
/// Kind of diagnostic signal visual shown by a state host.
/// </summary>
public enum DiagnosticSignalKind
{
    /// <summary>
    /// None means no signal visual is shown.
    /// </summary>
    None,
    Line,
    Bars,
    Cells,
}
