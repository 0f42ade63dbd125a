using System.Text.Json;
using SimOs.Core.Logging;

namespace SimOs.Core.Content;

/// <summary>
/// Reads the help bundle installed with the app: <c>content.json</c> lists the articles and each
/// article's markdown file lies under the same root.
/// </summary>
public sealed class ContentService : IContentService
{
    public const string ManifestFileName = "content.json";

    public static string DefaultLocalRoot { get; } = Path.Combine(AppContext.BaseDirectory, "Content");

    private static readonly JsonSerializerOptions ManifestOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _root;
    private readonly ILoggerAdapter<ContentService>? _logger;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private ContentManifest? _manifest;

    public ContentService(ILoggerAdapter<ContentService> logger) : this(DefaultLocalRoot, logger)
    {
    }

    internal ContentService(string root, ILoggerAdapter<ContentService>? logger = null)
    {
        _root = Path.GetFullPath(root);
        _logger = logger;
    }

    public async Task<IReadOnlyList<ContentArticle>> GetArticlesAsync(CancellationToken cancellationToken = default)
        => (await LoadManifestAsync(cancellationToken).ConfigureAwait(false)).Articles;

    public async Task<ContentArticle?> GetArticleAsync(string articleId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(articleId)) return null;
        var manifest = await LoadManifestAsync(cancellationToken).ConfigureAwait(false);
        return manifest.Articles.FirstOrDefault(a => string.Equals(a.Id, articleId, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string?> GetArticleBodyAsync(string articleId, CancellationToken cancellationToken = default)
    {
        var article = await GetArticleAsync(articleId, cancellationToken).ConfigureAwait(false);
        if (article is null || string.IsNullOrWhiteSpace(article.Path)) return null;

        // The article path must stay inside the bundle root.
        var path = Path.GetFullPath(Path.Combine(_root, article.Path));
        if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            return null;
        try
        {
            return await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Help article {0} could not be read: {1}", articleId, ex.Message);
            return null;
        }
    }

    private async Task<ContentManifest> LoadManifestAsync(CancellationToken cancellationToken)
    {
        if (_manifest is { } loaded) return loaded;
        await _loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_manifest is { } again) return again;
            var path = Path.Combine(_root, ManifestFileName);
            ContentManifest manifest;
            try
            {
                await using var stream = File.OpenRead(path);
                manifest = await JsonSerializer.DeserializeAsync<ContentManifest>(stream, ManifestOptions, cancellationToken).ConfigureAwait(false)
                           ?? new ContentManifest();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _logger?.LogWarning("The help bundle {0} could not be read: {1}", path, ex.Message);
                manifest = new ContentManifest();
            }
            return _manifest = manifest;
        }
        finally
        {
            _loadLock.Release();
        }
    }
}
