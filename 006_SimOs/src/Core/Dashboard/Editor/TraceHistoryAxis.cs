namespace SimOs.Core.Dashboard.Editor;

/// <summary>The unit of a trace component's history axis.</summary>
public enum TraceHistoryAxis
{
    /// <summary>
    /// Samples counts readings; Seconds measures the history axis in time.
    /// </summary>
    Samples,
    Seconds
}
