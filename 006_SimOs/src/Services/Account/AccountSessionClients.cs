namespace SimOs.Services.Account;

/// <summary>The signed-in account session, shared by everything that calls the account's services.</summary>
public interface IAccountSession
{
    /// <summary>Fires after sign-in begins, completes, or fails.</summary>
    event EventHandler? StateChanged;

    AccountState State { get; }

    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// StateChanged fires when the sign-in begins and again when it completes or fails.
    /// </summary>
    Task<AccountState> SignInAsync(CancellationToken cancellationToken);

    Task SignOutAsync();

    /// <summary>An access token for the current session.</summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken);

    /// <summary>A new access token in place of one the service refused.</summary>
    Task<string?> RenewAccessTokenAsync(string rejectedAccessToken, CancellationToken cancellationToken);
}

/// <summary>The browser sign-in and the token calls behind the session.</summary>
public interface IAccountTokenClient
{
    Task<AccountSignIn> SignInInteractivelyAsync(string deviceLabel, CancellationToken cancellationToken);

    /// <summary>
    /// Exchanges a refresh token for new tokens. AccountTokenFailure says why a refresh can come
    /// back empty.
    /// </summary>
    Task<AccountTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken);

    /// <summary>
    /// Revokes the refresh token on the service, so it cannot be used to refresh again.
    /// </summary>
    Task RevokeAsync(string refreshToken, CancellationToken cancellationToken);
}
