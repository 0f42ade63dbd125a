using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using SimOs.Core.Logging;

namespace SimOs.Services.Account;

/// <summary>The account's name and picture on the IXTADOR account service.</summary>
public sealed class AccountProfileClient : IAccountProfileClient
{
    // Stand-ins: the profile's routes are not in the repository (README, Stand-ins).
    internal const string ProfilePath = "api/v2/account/profile";
    internal const string PhotoPath = "api/v2/account/photo";

    private readonly HttpClient _httpClient;
    private readonly IAccountSession _session;
    private readonly ILoggerAdapter? _logger;

    public AccountProfileClient(HttpClient httpClient, IAccountSession session, ILoggerAdapter<AccountProfileClient>? logger = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _logger = logger;
    }

    public async Task<AccountProfileResponse<AccountProfile>> GetProfileAsync(CancellationToken cancellationToken)
    {
        var (response, failure) = await AccountHttp.SendAsync(_httpClient, _session, () => new(HttpMethod.Get, ProfilePath), cancellationToken);
        using (response)
        {
            AccountProfileStatus status = await StatusAsync(response, failure, cancellationToken);
            if (status != AccountProfileStatus.Ok)
                return new(status, null!);
            AccountProfile? profile = await AccountHttp.ReadJsonAsync<AccountProfile>(response!, cancellationToken);
            return profile is null ? new(AccountProfileStatus.Failed, null!) : new(AccountProfileStatus.Ok, profile);
        }
    }

    public async Task<AccountProfileResponse<byte[]>> GetPhotoAsync(CancellationToken cancellationToken)
    {
        var (response, failure) = await AccountHttp.SendAsync(_httpClient, _session, () => new(HttpMethod.Get, PhotoPath), cancellationToken);
        using (response)
        {
            AccountProfileStatus status = await StatusAsync(response, failure, cancellationToken);
            if (status != AccountProfileStatus.Ok)
                return new(status, null!);
            byte[] bytes = await response!.Content.ReadAsByteArrayAsync(cancellationToken);
            return new(AccountProfileStatus.Ok, bytes);
        }
    }

    public async Task<AccountProfileStatus> SetPhotoAsync(byte[] jpeg, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        var (response, failure) = await AccountHttp.SendAsync(_httpClient, _session, () =>
        {
            var content = new ByteArrayContent(jpeg);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            return new HttpRequestMessage(HttpMethod.Put, PhotoPath) { Content = content };
        }, cancellationToken);
        using (response)
            return await StatusAsync(response, failure, cancellationToken);
    }

    public async Task<AccountProfileStatus> RemovePhotoAsync(CancellationToken cancellationToken)
    {
        var (response, failure) = await AccountHttp.SendAsync(_httpClient, _session, () => new(HttpMethod.Delete, PhotoPath), cancellationToken);
        using (response)
            return await StatusAsync(response, failure, cancellationToken);
    }

    private async Task<AccountProfileStatus> StatusAsync(HttpResponseMessage? response, AccountSendFailure failure, CancellationToken cancellationToken)
    {
        switch (failure)
        {
            case AccountSendFailure.SignedOut:
                return AccountProfileStatus.SignedOut;
            case AccountSendFailure.TokenUnavailable:
            case AccountSendFailure.Unreachable:
                return AccountProfileStatus.NotAvailable;
            case AccountSendFailure.TokenFailed:
                return AccountProfileStatus.Failed;
        }

        if (response!.IsSuccessStatusCode)
            return AccountProfileStatus.Ok;

        _logger?.LogWarning("The IXTADOR account profile route answered {0}", (int)response.StatusCode);
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => AccountProfileStatus.SignedOut,
            HttpStatusCode.Forbidden when AccountHttp.Field(await AccountHttp.ReadErrorAsync(response, cancellationToken), "type") == "suspended"
                => AccountProfileStatus.Suspended,
            HttpStatusCode.RequestEntityTooLarge => AccountProfileStatus.TooLarge,
            HttpStatusCode.UnsupportedMediaType => AccountProfileStatus.UnsupportedType,
            HttpStatusCode.ServiceUnavailable => AccountProfileStatus.ServiceUnavailable,
            _ when (int)response.StatusCode >= 500 => AccountProfileStatus.NotAvailable,
            _ => AccountProfileStatus.Failed,
        };
    }
}
