using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SimOs.Core.Logging;
using SimOs.Core.Network;
using SimOs.Services.Account;

namespace SimOs.Services.Backup;

/// <summary>The backup calls on the IXTADOR account service, under the signed-in account.</summary>
public sealed class BackupApiClient : IBackupApiClient
{
    // Stand-ins: the backup's routes are not in the repository (README, Stand-ins).
    internal const string DocumentsPath = "api/v2/backup/documents";
    internal const string UsagePath = "api/v2/backup/usage";

    private readonly HttpClient _httpClient;
    private readonly IAccountSession _session;
    private readonly ILoggerAdapter? _logger;

    public BackupApiClient(HttpClient httpClient, IAccountSession session, ILoggerAdapter<BackupApiClient>? logger = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _logger = logger;
    }

    public Task<BackupResponse<BackupDocumentPage>> ListDocumentsAsync(string? cursor, CancellationToken cancellationToken) =>
        ReadAsync<BackupDocumentPage>(() => new(HttpMethod.Get, cursor is null
            ? DocumentsPath
            : $"{DocumentsPath}?cursor={Uri.EscapeDataString(cursor)}"), cancellationToken);

    public Task<BackupResponse<BackupWriteResult>> PutDocumentAsync(BackupUpload upload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upload);
        return ReadAsync<BackupWriteResult>(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Put, $"{DocumentsPath}/{upload.DocumentId:D}")
            {
                Content = JsonContent.Create(upload, options: AccountHttp.Json),
            };
            request.Headers.Add("Idempotency-Key", upload.IdempotencyKey.ToString("D"));
            return request;
        }, cancellationToken);
    }

    public Task<BackupResponse<IReadOnlyList<BackupRevision>>> ListRevisionsAsync(Guid documentId, CancellationToken cancellationToken) =>
        ReadAsync<IReadOnlyList<BackupRevision>>(() => new(HttpMethod.Get, $"{DocumentsPath}/{documentId:D}/revisions"), cancellationToken);

    public Task<BackupResponse<BackupRevisionContent>> GetRevisionAsync(Guid documentId, Guid revisionId, CancellationToken cancellationToken) =>
        ReadAsync<BackupRevisionContent>(() => new(HttpMethod.Get, $"{DocumentsPath}/{documentId:D}/revisions/{revisionId:D}"), cancellationToken);

    public Task<BackupResponse> TrashDocumentAsync(Guid documentId, Guid headRevisionId, CancellationToken cancellationToken) =>
        SendOnlyAsync(() => new(HttpMethod.Post, $"{DocumentsPath}/{documentId:D}/trash")
        {
            Content = JsonContent.Create(new { headRevisionId }, options: AccountHttp.Json),
        }, cancellationToken);

    public Task<BackupResponse> RestoreFromTrashAsync(Guid documentId, CancellationToken cancellationToken) =>
        SendOnlyAsync(() => new(HttpMethod.Post, $"{DocumentsPath}/{documentId:D}/restore"), cancellationToken);

    public Task<BackupResponse<BackupUsage>> GetUsageAsync(CancellationToken cancellationToken) =>
        ReadAsync<BackupUsage>(() => new(HttpMethod.Get, UsagePath), cancellationToken);

    private async Task<BackupResponse<T>> ReadAsync<T>(Func<HttpRequestMessage> build, CancellationToken cancellationToken)
        where T : class
    {
        var (response, failure) = await SendAsync(build, cancellationToken);
        if (failure is not null)
            return new BackupResponse<T>(null, failure);
        using (response)
        {
            T? value = await AccountHttp.ReadJsonAsync<T>(response!, cancellationToken);
            return value is null
                ? new BackupResponse<T>(null, new BackupFailure(BackupError.Failed))
                : new BackupResponse<T>(value, null);
        }
    }

    private async Task<BackupResponse> SendOnlyAsync(Func<HttpRequestMessage> build, CancellationToken cancellationToken)
    {
        var (response, failure) = await SendAsync(build, cancellationToken);
        response?.Dispose();
        return failure is null ? BackupResponse.Ok : new BackupResponse(failure);
    }

    private async Task<(HttpResponseMessage? Response, BackupFailure? Failure)> SendAsync(
        Func<HttpRequestMessage> build, CancellationToken cancellationToken)
    {
        var (response, failure) = await AccountHttp.SendAsync(_httpClient, _session, build, cancellationToken);
        switch (failure)
        {
            case AccountSendFailure.SignedOut:
                return (null, new BackupFailure(BackupError.SignedOut));
            case AccountSendFailure.TokenUnavailable:
            case AccountSendFailure.Unreachable:
                return (null, new BackupFailure(BackupError.Unavailable));
            case AccountSendFailure.TokenFailed:
                return (null, new BackupFailure(BackupError.Failed));
        }

        if (response!.IsSuccessStatusCode)
            return (response, null);

        using (response)
        {
            JsonElement? body = await AccountHttp.ReadErrorAsync(response, cancellationToken);
            _logger?.LogWarning("The IXTADOR backup route answered {0}", (int)response.StatusCode);
            BackupError fallback = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => BackupError.SignedOut,
                HttpStatusCode.NotFound => BackupError.NotFound,
                HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed => BackupError.PreconditionFailed,
                HttpStatusCode.RequestEntityTooLarge => BackupError.TooLarge,
                HttpStatusCode.TooManyRequests => BackupError.TooManyRequests,
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => BackupError.InvalidRequest,
                _ when (int)response.StatusCode >= 500 => BackupError.Unavailable,
                _ => BackupError.Failed,
            };
            BackupError error = response.StatusCode == HttpStatusCode.Unauthorized
                ? BackupError.SignedOut
                : AccountHttp.Parse(AccountHttp.Field(body, "type"), fallback);
            return (null, new BackupFailure(error)
            {
                RefusedFeature = AccountHttp.Field(body, "feature") is { } feature
                    ? AccountHttp.Parse(feature, IxtadorFeature.Backup)
                    : null,
                Limit = AccountHttp.Parse(AccountHttp.Field(body, "limit"), BackupQuotaLimit.Unknown),
                HeadRevisionId = Guid.TryParse(AccountHttp.Field(body, "headRevisionId"), out Guid head) ? head : null,
                HeadDocumentHash = AccountHttp.Field(body, "headDocumentHash"),
                HoldEndsAt = DateTimeOffset.TryParse(AccountHttp.Field(body, "holdEndsAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset ends) ? ends : null,
                RetryAfter = response.Headers.RetryAfter?.Delta,
            });
        }
    }
}
