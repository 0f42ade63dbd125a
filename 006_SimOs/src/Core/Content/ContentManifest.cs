using System;
using System.Collections.Generic;

namespace SimOs.Core.Content;

/// <summary>
/// The payload of content.json.
/// </summary>
public sealed class ContentManifest
{
    /// <summary>Bundle format version.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>Bundle-level timestamp.</summary>
    public DateTimeOffset? LastUpdated { get; init; }

    /// <summary>
    /// Every authored article.
    /// </summary>
    public IReadOnlyList<ContentArticle> Articles { get; init; } = [];
}

/// <summary>Outcome of an authored SIMOS content link.</summary>
public abstract record ContentNavigationTarget;

/// <summary>Request route to one bundled article.</summary>
public sealed record ContentArticleNavigationTarget(
    string ArticleId,
    string Heading) : ContentNavigationTarget
{
    /// <summary>
    /// LED-editor context to return to from the article.
    /// </summary>
    public ContentLedEditorContext? ReturnContext { get; init; }

    /// <summary>
    /// Device section captured with <see cref="ReturnContext"/>.
    /// </summary>
    public ContentDeviceNavigationTarget? ReturnDeviceSection { get; init; }
}

/// <summary>LED-editor workspace section and active entity identities.</summary>
public sealed record ContentLedEditorContext(
    string? DeviceId,
    string? ProfileId,
    string? RuleId,
    string? PresentationId,
    ContentLedEditorSection Section);
