namespace SimOs.Services.Account;

/// <summary>
/// Where the session stands; AccountId and Email are set while signed in, Reason says why it is
/// signed out.
/// </summary>
public sealed record AccountState(
    AccountStatus Status,
    Guid? AccountId = null,
    string? Email = null,
    AccountSignOutReason Reason = AccountSignOutReason.None);

/// <summary>
/// Tokens from the sign-in service; with no access token, Failure says why.
/// </summary>
public sealed record AccountTokens(
    string? AccessToken,
    string? RefreshToken,
    DateTimeOffset ExpiresAt,
    AccountTokenFailure? Failure = null);

/// <summary>
/// How a browser sign-in came out: the account and its tokens, or the reason it did not finish.
/// </summary>
public sealed record AccountSignIn(
    AccountTokens? Tokens,
    Guid? AccountId,
    string? Email,
    AccountSignOutReason Failure = AccountSignOutReason.None);
