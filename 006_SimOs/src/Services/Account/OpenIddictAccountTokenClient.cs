using System.Net.Http;
using System.Security.Claims;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using SimOs.Core.Logging;
using static OpenIddict.Abstractions.OpenIddictExceptions;

namespace SimOs.Services.Account;

/// <summary>
/// The account sign-in through OpenIddict's client: the authorization-code flow in the system
/// browser, refresh and revocation against the issuer the IxtadorServices settings name.
/// </summary>
public sealed class OpenIddictAccountTokenClient : IAccountTokenClient
{
    /// <summary>The client id this app signs in under: a stand-in, as the registered one is not in the
    /// repository (README, Stand-ins).</summary>
    public const string ClientId = "simos-desktop";

    /// <summary>The loopback address OpenIddict's embedded server answers the browser's redirect on: a
    /// stand-in, as the registered one is not in the repository (README, Stand-ins).</summary>
    public static readonly Uri RedirectUri = new("http://localhost:49152/callback/login", UriKind.Absolute);

    private readonly OpenIddictClientService _service;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter? _logger;

    public OpenIddictAccountTokenClient(OpenIddictClientService service, ILoggerAdapter<OpenIddictAccountTokenClient>? logger = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _timeProvider = TimeProvider.System;
        _logger = logger;
    }

    public async Task<AccountSignIn> SignInInteractivelyAsync(string deviceLabel, CancellationToken cancellationToken)
    {
        try
        {
            var challenge = await _service.ChallengeInteractivelyAsync(new()
            {
                AdditionalAuthorizationRequestParameters = new() { ["device_label"] = deviceLabel },
                CancellationToken = cancellationToken,
            });
            var result = await _service.AuthenticateInteractivelyAsync(new()
            {
                Nonce = challenge.Nonce,
                CancellationToken = cancellationToken,
            });

            ClaimsPrincipal principal = result.Principal;
            Guid? accountId = Guid.TryParse(principal.FindFirst(OpenIddictConstants.Claims.Subject)?.Value, out Guid id) ? id : null;
            string? email = principal.FindFirst(OpenIddictConstants.Claims.Email)?.Value;
            var tokens = new AccountTokens(
                result.BackchannelAccessToken,
                result.RefreshToken,
                result.BackchannelAccessTokenExpirationDate ?? _timeProvider.GetUtcNow().AddMinutes(5));
            return new AccountSignIn(tokens, accountId, email);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (ProtocolException ex) when (ex.Error is OpenIddictConstants.Errors.AccessDenied)
        {
            return new AccountSignIn(null, null, null, AccountSignOutReason.SignInRefused);
        }
        catch (HttpRequestException)
        {
            return new AccountSignIn(null, null, null, AccountSignOutReason.ServiceUnavailable);
        }
        catch (Exception ex) when (ex is ProtocolException or OperationCanceledException or InvalidOperationException)
        {
            _logger?.LogWarning("The browser sign-in failed ({0})", ex.GetType().Name);
            return new AccountSignIn(null, null, null, AccountSignOutReason.SignInFailed);
        }
    }

    public async Task<AccountTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _service.AuthenticateWithRefreshTokenAsync(new()
            {
                RefreshToken = refreshToken,
                CancellationToken = cancellationToken,
            });
            return new AccountTokens(
                result.AccessToken,
                result.RefreshToken ?? refreshToken,
                result.AccessTokenExpirationDate ?? _timeProvider.GetUtcNow().AddMinutes(5));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (ProtocolException ex) when (ex.Error is OpenIddictConstants.Errors.InvalidGrant or OpenIddictConstants.Errors.InvalidClient)
        {
            return Failed(AccountTokenFailure.Rejected);
        }
        catch (ProtocolException ex) when (ex.Error is OpenIddictConstants.Errors.AccessDenied or OpenIddictConstants.Errors.UnauthorizedClient)
        {
            return Failed(AccountTokenFailure.Refused);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or ProtocolException)
        {
            _logger?.LogWarning("The account token refresh failed ({0})", ex.GetType().Name);
            return Failed(ex is ProtocolException ? AccountTokenFailure.Failed : AccountTokenFailure.Unavailable);
        }
    }

    public async Task RevokeAsync(string refreshToken, CancellationToken cancellationToken)
    {
        await _service.RevokeTokenAsync(new()
        {
            Token = refreshToken,
            TokenTypeHint = OpenIddictConstants.TokenTypeHints.RefreshToken,
            CancellationToken = cancellationToken,
        });
    }

    private static AccountTokens Failed(AccountTokenFailure failure) =>
        new(null, null, DateTimeOffset.MinValue, failure);
}
