using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Services.Account;

/// <summary>Why a call under the account could not be sent or answered.</summary>
internal enum AccountSendFailure
{
    None,
    SignedOut,
    TokenUnavailable,
    TokenFailed,
    Unreachable,
}

/// <summary>
/// The common part of the account, catalog and backup clients: each call carries the session's
/// bearer token, and a refused token is renewed once before the answer is taken.
/// </summary>
internal static class AccountHttp
{
    internal const int MaxErrorBodyBytes = 8 * 1024;

    /// <summary>The service's JSON: camel-case names, enums as camel-case strings.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <remarks>With <paramref name="anonymous"/>, a call made while signed out goes without a token.</remarks>
    public static async Task<(HttpResponseMessage? Response, AccountSendFailure Failure)> SendAsync(
        HttpClient http, IAccountSession session, Func<HttpRequestMessage> build, CancellationToken cancellationToken,
        bool anonymous = false)
    {
        string? token;
        try
        {
            token = await session.GetAccessTokenAsync(cancellationToken);
        }
        catch (AccountTokenException ex)
        {
            return (null, Describe(ex));
        }

        for (int attempt = 0; ; attempt++)
        {
            if (token is null && !anonymous)
                return (null, AccountSendFailure.SignedOut);

            HttpResponseMessage response;
            using (HttpRequestMessage request = build())
            {
                if (token is not null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                try
                {
                    response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
                {
                    // An OperationCanceledException the caller did not ask for is a timeout.
                    return (null, AccountSendFailure.Unreachable);
                }
            }

            if (response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0 || token is null)
                return (response, AccountSendFailure.None);

            response.Dispose();
            try
            {
                token = await session.RenewAccessTokenAsync(token, cancellationToken);
            }
            catch (AccountTokenException ex)
            {
                return (null, Describe(ex));
            }
        }
    }

    /// <summary>The JSON body of a refusal, or null when it has none that reads.</summary>
    public static async Task<JsonElement?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (body.Length == 0 || body.Length > MaxErrorBodyBytes)
                return null;
            using JsonDocument document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
        {
            return null;
        }
    }

    /// <summary>A string field of a refusal body.</summary>
    public static string? Field(JsonElement? body, string name) =>
        body is { } value && value.TryGetProperty(name, out JsonElement field) && field.ValueKind == JsonValueKind.String
            ? field.GetString()
            : null;

    /// <summary>An enum member named by the service ("too-many-requests", "tooManyRequests"), or the fallback.</summary>
    public static TEnum Parse<TEnum>(string? value, TEnum fallback)
        where TEnum : struct, Enum =>
        value is not null && Enum.TryParse(value.Replace("-", string.Empty).Replace("_", string.Empty), ignoreCase: true, out TEnum parsed)
            && Enum.IsDefined(parsed)
            ? parsed
            : fallback;

    /// <summary>The body read as JSON of the given type, or null when it does not read.</summary>
    public static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonSerializer.DeserializeAsync<T>(stream, Json, cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    private static AccountSendFailure Describe(AccountTokenException ex) =>
        ex.Failure == AccountTokenFailure.Unavailable ? AccountSendFailure.TokenUnavailable : AccountSendFailure.TokenFailed;
}
