using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using SimOs.Core.Logging;

namespace SimOs.Services.Account;

/// <summary>
/// Hands the signed-in account off to the account site in the system browser, so a passkey
/// can be added there.
/// </summary>
public sealed class AccountHandoff : IAccountHandoff
{
    /// <summary>The server's route, relative to the HTTP client's base address.</summary>
    internal const string HandoffPath = "api/v2/account/handoff";

    /// <summary>
    /// A few hundred bytes covers the response; a cap keeps a misbehaving server from attracting
    /// an unbounded read.
    /// </summary>
    internal const int MaxBodyBytes = 8 * 1024;

    private readonly HttpClient _httpClient;
    private readonly IAccountSession _session;
    private readonly Action<Uri> _openInBrowser;
    private readonly ILoggerAdapter? _logger;

    /// <summary>
    /// The DI seam: the HTTP client and the app's session, opening links with the system shell.
    /// </summary>
    public AccountHandoff(HttpClient httpClient, IAccountSession session, ILoggerAdapter<AccountHandoff> logger)
        : this(httpClient, session, OpenInSystemBrowser, logger)
    {
    }

    /// <summary>
    /// The same seam with the browser surface injected, so a test asserts the address that
    /// would be opened without launching one.
    /// </summary>
    internal AccountHandoff(
        HttpClient httpClient,
        IAccountSession session,
        Action<Uri> openInBrowser,
        ILoggerAdapter? logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _openInBrowser = openInBrowser ?? throw new ArgumentNullException(nameof(openInBrowser));
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<AddPasskeyResult> OpenAddPasskeyAsync(CancellationToken cancellationToken)
    {
        string? accessToken;
        try
        {
            accessToken = await _session.GetAccessTokenAsync(cancellationToken);
        }
        catch (AccountTokenException tokenFailure)
        {
            // Only an Unavailable token failure is reported as a service outage; every other token
            // failure is a plain failure.
            return tokenFailure.Failure == AccountTokenFailure.Unavailable
                ? AddPasskeyResult.ServiceUnavailable
                : AddPasskeyResult.Failed;
        }

        // A null token means there is no session, which is distinct from a failure to obtain one.
        if (accessToken is null)
        {
            return AddPasskeyResult.SignedOut;
        }

        Uri? handoffUrl;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, HandoffPath);
            // The request carries the session's bearer token, so a 401 below means that token was
            // refused.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using HttpResponseMessage response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            // Headers are read first and the body is streamed only through ReadCappedAsync, so a
            // large body is never buffered whole.
            if (response.IsSuccessStatusCode)
            {
                handoffUrl = await ReadHandoffUrlAsync(response.Content, cancellationToken);
            }
            else
            {
                _logger?.LogWarning("The IXTADOR account handoff route answered {0}", (int)response.StatusCode);
                // Cases are tried in order. A 403 counts as Suspended only when its body says so,
                // otherwise it falls through to Failed. Any 5xx is treated as an outage.
                return response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => AddPasskeyResult.SignedOut,
                    HttpStatusCode.Forbidden
                        when await IsSuspendedAsync(response.Content, cancellationToken)
                        => AddPasskeyResult.Suspended,
                    _ when (int)response.StatusCode >= 500 => AddPasskeyResult.ServiceUnavailable,
                    _ => AddPasskeyResult.Failed,
                };
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's cancellation — not the server being unreachable.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // An OperationCanceledException reaching here was not requested by the caller, such as
            // an HttpClient timeout, so it counts as unreachable.
            _logger?.LogWarning("The IXTADOR account handoff route could not be reached ({0})", ex.GetType().Name);
            return AddPasskeyResult.ServiceUnavailable;
        }

        if (handoffUrl is null)
        {
            _logger?.LogWarning("The IXTADOR account handoff route answered without a usable address");
            return AddPasskeyResult.Failed;
        }

        try
        {
            _openInBrowser(handoffUrl);
            return AddPasskeyResult.Opened;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // No URL-handling application is associated with https, or the shell refused the
            // launch — there is no browser to send the account to.
            _logger?.LogWarning("The browser could not be opened for the IXTADOR account handoff ({0})", ex.GetType().Name);
            return AddPasskeyResult.Failed;
        }
    }

    private static void OpenInSystemBrowser(Uri uri)
    {
        // UseShellExecute is required to start a URL, since the shell resolves it to the default
        // browser. The returned process may be null and is only disposed.
        ProcessStartInfo startInfo = new(uri.AbsoluteUri) { UseShellExecute = true };
        using Process? process = Process.Start(startInfo);
    }

    private static async Task<byte[]?> ReadCappedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        Stream stream = await content.ReadAsStreamAsync(cancellationToken);
        try
        {
            // One byte over the cap is enough to detect overflow. For example, reading 8,193 bytes
            // means the body exceeds 8,192 and is refused.
            byte[] buffer = new byte[MaxBodyBytes + 1];
            int total = 0;
            int read;
            while (total < buffer.Length
                && (read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken)) > 0)
            {
                total += read;
            }

            // An oversized body returns null rather than a truncated prefix, because a cut-off
            // JSON document could otherwise parse differently.
            return total > MaxBodyBytes ? null : buffer[..total];
        }
        finally
        {
            // The stream is disposed even when a read throws or is cancelled.
            await stream.DisposeAsync();
        }
    }

    internal static async Task<bool> IsSuspendedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        byte[]? body = await ReadCappedAsync(content, cancellationToken);
        if (body is null)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // The account counts as suspended only when "type" is exactly the string "suspended".
            // Any other shape reads as not suspended.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("type", out JsonElement kind)
                && kind.ValueKind == JsonValueKind.String
                && kind.GetString() == "suspended";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private async Task<Uri?> ReadHandoffUrlAsync(HttpContent content, CancellationToken cancellationToken)
    {
        byte[]? body = await ReadCappedAsync(content, cancellationToken);
        if (body is null)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // An address is returned only when it is absolute and points back at the service.
            // Otherwise the answer is treated as unusable and nothing is opened.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("url", out JsonElement urlValue)
                && urlValue.ValueKind == JsonValueKind.String
                && Uri.TryCreate(urlValue.GetString(), UriKind.Absolute, out Uri? handoffUrl)
                && IsServiceAddress(handoffUrl))
            {
                return handoffUrl;
            }
        }
        catch (JsonException)
        {
            // A malformed answer is treated exactly like an unusable one.
        }

        return null;
    }

    // A URL is only ever opened on the scheme and host the service was reached at, and never
    // with user info.
    private bool IsServiceAddress(Uri uri)
    {
        Uri? baseAddress = _httpClient.BaseAddress;
        // Authority includes the port, so the same host on another port is refused. Without a base
        // address no URL is ever accepted.
        return baseAddress is not null
            && string.Equals(uri.Scheme, baseAddress.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Authority, baseAddress.Authority, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(uri.UserInfo);
    }
}
