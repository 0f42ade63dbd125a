using System.Collections.Generic;

namespace SimOs.Core.Content;

/// <summary>
/// One help article, as listed in the content manifest.
/// </summary>
public sealed class ContentArticle
{
    /// <summary>Stable identifier of the article.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Relative path of the article file.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>Display title.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Summary text.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Routing and filtering type. Unrecognised values are retained, not validated away.</summary>
    public string Category { get; init; } = string.Empty;

    /// <summary>
    /// Icon path, retained verbatim.
    /// </summary>
    public string Icon { get; init; } = string.Empty;

    /// <summary>Article version.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>Structured applicability metadata.</summary>
    public ContentArticleApplicability? Applicability { get; init; }

    /// <summary>
    /// Online mode of the article, exactly as in the bundle.
    /// </summary>
    public string? Online { get; init; }

    /// <summary>Authored synonyms.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
}

/// <summary>
/// The discrete conditions under which an article applies.
/// </summary>
public sealed class ContentArticleApplicability
{
    /// <summary>
    /// SIMOS wheel keys this article applies to.
    /// </summary>
    public IReadOnlyList<string> Wheels { get; init; } = [];

    /// <summary>
    /// Feature the article depends on.
    /// </summary>
    public string? Feature { get; init; }
}

/// <summary>
/// The closed vocabulary the help window's categories are built on.
/// </summary>
public static class ContentCategories
{
    /// <summary>A problem and its fix.</summary>
    public const string Troubleshooting = "troubleshooting";

    /// <summary>Initial configuration of the app, a display, or a device.</summary>
    public const string Setup = "setup";

    /// <summary>Wheel-specific operation.</summary>
    public const string Wheel = "wheel";

    /// <summary>Guidance or web content that points outside the app.</summary>
    public const string Online = "online";

    /// <summary>The categories presented as browse chips, in presentation order.</summary>
    public static IReadOnlyList<string> Listed { get; } = [Troubleshooting, Wheel, Online];
}
