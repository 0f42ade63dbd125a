using System.Collections.Generic;
using System.Windows;

namespace SimOs.Core.Content.Markdown;

/// <summary>
/// Converts sanitised Markdown into native WPF elements for the article viewer.
/// </summary>
public interface IMarkdownRenderer
{
    /// <summary>
    /// Returns the top-level elements in document order.
    /// </summary>
    IReadOnlyList<UIElement> Render(string markdown, MarkdownRenderContext context);
}
