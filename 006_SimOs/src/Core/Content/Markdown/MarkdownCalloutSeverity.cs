namespace SimOs.Core.Content.Markdown;

/// <summary>
/// Semantic severities shared by every info, tip, warning and danger callout.
/// </summary>
internal enum MarkdownCalloutSeverity
{
    /// <summary>
    /// The same severities back every callout kind.
    /// </summary>
    Tip,
    Info,
    Warning,
    Danger
}
