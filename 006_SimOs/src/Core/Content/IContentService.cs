using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Content;

/// <summary>
/// Projects curated Help inventory entries into the stable Help content projection.
/// </summary>
public interface IContentService
{
    /// <summary>
    /// All three methods honour cancellation.
    /// </summary>
    Task<IReadOnlyList<ContentArticle>> GetArticlesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no article has the given ID.
    /// </summary>
    Task<ContentArticle?> GetArticleAsync(string articleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when the body is unavailable.
    /// </summary>
    Task<string?> GetArticleBodyAsync(string articleId, CancellationToken cancellationToken = default);
}
