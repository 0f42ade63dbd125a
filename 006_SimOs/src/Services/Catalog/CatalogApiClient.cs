using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SimOs.Core.Logging;
using SimOs.Services.Account;

namespace SimOs.Services.Catalog;

/// <summary>The content catalog calls on the IXTADOR services host, under the signed-in account.
/// Browsing and reading an item also work signed out.</summary>
public sealed class CatalogApiClient : ICatalogApiClient
{
    // Stand-ins: the catalog's routes are not in the repository (README, Stand-ins).
    internal const string AccountPath = "api/v2/catalog/account";
    internal const string ItemsPath = "api/v2/catalog/items";
    internal const string UpdatesPath = "api/v2/catalog/updates";

    private readonly HttpClient _httpClient;
    private readonly IAccountSession _session;
    private readonly ILoggerAdapter? _logger;

    public CatalogApiClient(HttpClient httpClient, IAccountSession session, ILoggerAdapter<CatalogApiClient>? logger = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _logger = logger;
    }

    public Task<CatalogResponse<CatalogAccount>> GetAccountAsync(CancellationToken cancellationToken) =>
        ReadAsync<CatalogAccount>(() => new(HttpMethod.Get, AccountPath), cancellationToken);

    public Task<CatalogResponse<CatalogAccount>> SetHandleAsync(string handle, CancellationToken cancellationToken) =>
        ReadAsync<CatalogAccount>(() => new(HttpMethod.Put, $"{AccountPath}/handle") { Content = Json(new { handle }) }, cancellationToken);

    public Task<CatalogResponse<CatalogPublishResult>> PublishItemAsync(CatalogPublish publish, CancellationToken cancellationToken) =>
        ReadAsync<CatalogPublishResult>(() => Publish(HttpMethod.Post, ItemsPath, publish, basedOnVersion: null), cancellationToken);

    public Task<CatalogResponse<CatalogPublishResult>> PublishVersionAsync(Guid itemId, int basedOnVersion, CatalogPublish publish, CancellationToken cancellationToken) =>
        ReadAsync<CatalogPublishResult>(() => Publish(HttpMethod.Post, $"{ItemsPath}/{itemId:D}/versions", publish, basedOnVersion), cancellationToken);

    public Task<CatalogResponse> UnpublishAsync(Guid itemId, CancellationToken cancellationToken) =>
        SendOnlyAsync(() => new(HttpMethod.Post, $"{ItemsPath}/{itemId:D}/unpublish"), cancellationToken);

    public Task<CatalogResponse<CatalogPage>> BrowseAsync(CatalogQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        var parameters = new List<string> { "sort=" + JsonNamingPolicy.CamelCase.ConvertName(query.Sort.ToString()) };
        if (query.Kind is { } kind)
            parameters.Add("kind=" + JsonNamingPolicy.CamelCase.ConvertName(kind.ToString()));
        if (query.MapId is { } mapId)
            parameters.Add($"mapId={mapId:D}");
        if (query.MapVersion is { } mapVersion)
            parameters.Add($"mapVersion={mapVersion}");
        if (!string.IsNullOrEmpty(query.Text))
            parameters.Add("q=" + Uri.EscapeDataString(query.Text));
        if (!string.IsNullOrEmpty(query.Cursor))
            parameters.Add("cursor=" + Uri.EscapeDataString(query.Cursor));
        string path = ItemsPath + "?" + string.Join("&", parameters);
        return ReadAsync<CatalogPage>(() => new(HttpMethod.Get, path), cancellationToken, anonymous: true);
    }

    public Task<CatalogResponse<CatalogItemDetail>> GetItemAsync(Guid itemId, CancellationToken cancellationToken = default) =>
        ReadAsync<CatalogItemDetail>(() => new(HttpMethod.Get, $"{ItemsPath}/{itemId:D}"), cancellationToken, anonymous: true);

    public Task<CatalogResponse<CatalogGrant>> RequestGrantAsync(Guid itemId, int version, CancellationToken cancellationToken = default) =>
        ReadAsync<CatalogGrant>(() => new(HttpMethod.Post, $"{ItemsPath}/{itemId:D}/versions/{version}/grant"), cancellationToken);

    public Task<CatalogResponse<IReadOnlyList<CatalogUpdate>>> CheckUpdatesAsync(IReadOnlyList<CatalogInstalledItem> installed, CancellationToken cancellationToken) =>
        ReadAsync<IReadOnlyList<CatalogUpdate>>(() => new(HttpMethod.Post, UpdatesPath) { Content = Json(new { items = installed }) }, cancellationToken);

    public Task<CatalogResponse> SetLikeAsync(Guid itemId, bool liked, CancellationToken cancellationToken = default) =>
        SendOnlyAsync(() => new(liked ? HttpMethod.Put : HttpMethod.Delete, $"{ItemsPath}/{itemId:D}/like"), cancellationToken);

    public Task<CatalogResponse> RateAsync(Guid itemId, int stars, CancellationToken cancellationToken = default) =>
        SendOnlyAsync(() => new(HttpMethod.Put, $"{ItemsPath}/{itemId:D}/rating") { Content = Json(new { stars }) }, cancellationToken);

    public Task<CatalogResponse<CatalogReport>> ReportAsync(Guid itemId, CatalogReportReason reason, string? note = null, CancellationToken cancellationToken = default) =>
        ReadAsync<CatalogReport>(() => new(HttpMethod.Post, $"{ItemsPath}/{itemId:D}/reports") { Content = Json(new { reason, note }) }, cancellationToken);

    private static JsonContent Json<T>(T value) => JsonContent.Create(value, options: AccountHttp.Json);

    private static HttpRequestMessage Publish(HttpMethod method, string path, CatalogPublish publish, int? basedOnVersion)
    {
        ArgumentNullException.ThrowIfNull(publish);
        var request = new HttpRequestMessage(method, path)
        {
            Content = Json(new
            {
                publish.Kind,
                publish.Name,
                publish.Description,
                publish.Package,
                publish.Thumbnail,
                basedOnVersion,
            }),
        };
        request.Headers.Add("Idempotency-Key", publish.IdempotencyKey.ToString("D"));
        return request;
    }

    private async Task<CatalogResponse<T>> ReadAsync<T>(Func<HttpRequestMessage> build, CancellationToken cancellationToken, bool anonymous = false)
        where T : class
    {
        var (response, failure) = await SendAsync(build, cancellationToken, anonymous);
        if (failure is not null)
            return new CatalogResponse<T>(null, failure);
        using (response)
        {
            T? value = await AccountHttp.ReadJsonAsync<T>(response!, cancellationToken);
            return value is null
                ? new CatalogResponse<T>(null, new CatalogFailure(CatalogError.Failed))
                : new CatalogResponse<T>(value, null);
        }
    }

    private async Task<CatalogResponse> SendOnlyAsync(Func<HttpRequestMessage> build, CancellationToken cancellationToken)
    {
        var (response, failure) = await SendAsync(build, cancellationToken, anonymous: false);
        response?.Dispose();
        return new CatalogResponse(failure);
    }

    private async Task<(HttpResponseMessage? Response, CatalogFailure? Failure)> SendAsync(
        Func<HttpRequestMessage> build, CancellationToken cancellationToken, bool anonymous)
    {
        var (response, failure) = await AccountHttp.SendAsync(_httpClient, _session, build, cancellationToken, anonymous);
        switch (failure)
        {
            case AccountSendFailure.SignedOut:
                return (null, new CatalogFailure(CatalogError.SignedOut));
            case AccountSendFailure.TokenUnavailable:
            case AccountSendFailure.Unreachable:
                return (null, new CatalogFailure(CatalogError.Unavailable));
            case AccountSendFailure.TokenFailed:
                return (null, new CatalogFailure(CatalogError.Failed));
        }

        if (response!.IsSuccessStatusCode)
            return (response, null);

        using (response)
        {
            JsonElement? body = await AccountHttp.ReadErrorAsync(response, cancellationToken);
            _logger?.LogWarning("The IXTADOR catalog route answered {0}", (int)response.StatusCode);
            CatalogError fallback = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => CatalogError.SignedOut,
                HttpStatusCode.NotFound => CatalogError.NotFound,
                HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed => CatalogError.PreconditionFailed,
                HttpStatusCode.RequestEntityTooLarge => CatalogError.TooLarge,
                HttpStatusCode.TooManyRequests => CatalogError.TooManyRequests,
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => CatalogError.InvalidRequest,
                _ when (int)response.StatusCode >= 500 => CatalogError.Unavailable,
                _ => CatalogError.Failed,
            };
            CatalogError error = response.StatusCode == HttpStatusCode.Unauthorized
                ? CatalogError.SignedOut
                : AccountHttp.Parse(AccountHttp.Field(body, "type"), fallback);
            return (null, new CatalogFailure(error)
            {
                Limit = AccountHttp.Parse(AccountHttp.Field(body, "limit"), CatalogLimit.Unknown),
                RequiredLicense = AccountHttp.Field(body, "requiredLicense"),
                PackageRefusal = AccountHttp.Parse(AccountHttp.Field(body, "packageRefusal"), CatalogPackageRefusal.Unknown),
                State = AccountHttp.Field(body, "state") is { } state ? AccountHttp.Parse(state, CatalogState.Unknown) : null,
                CurrentVersion = body is { } value && value.TryGetProperty("currentVersion", out JsonElement current)
                    && current.TryGetInt32(out int version) ? version : null,
            });
        }
    }
}
