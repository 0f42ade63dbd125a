using System.Text.Json.Serialization;

namespace SimOs.Core.Content;

/// <summary>
/// Represents deterministic fallback triggers for contextual article lists.
/// </summary>
public enum ContentArticleListFallbackReason
{
    /// <summary>
    /// Each value names why an article list fell back.
    /// </summary>
    EditorUnavailable,
    ContextUnavailable,
    DeviceSectionUnavailable
}
