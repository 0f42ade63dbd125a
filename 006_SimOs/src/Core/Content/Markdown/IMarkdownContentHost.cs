using System;
using System.Windows.Input;

namespace SimOs.Core.Content.Markdown;

/// <summary>
/// Host boundary for customer content navigation and runtime action availability.
/// </summary>
public interface IMarkdownContentHost
{
    /// <summary>
    /// Navigates to an article, manifest topic, or a non-empty fragment on the current article.
    /// </summary>
    void Navigate(string target);

    /// <summary>
    /// Opens a full HTTPS URI in the default browser.
    /// The caller has already classified and persist-allowlisted the URI.
    /// </summary>
    void OpenExternalLink(Uri uri);

    /// <summary>
    /// Resolves a declared action to a command, or null when the action is unknown or unavailable.
    /// A null result tells the renderer to collapse its entire container, duplicate variant included.
    /// </summary>
    ICommand? ResolveAction(MarkdownAction action);
}
