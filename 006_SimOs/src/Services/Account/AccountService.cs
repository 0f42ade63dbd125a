using System.Text.Json;

namespace SimOs.Services.Account;

/// <summary>Whether SimOS is signed in to an account.</summary>
public enum AccountStatus
{
    /// <summary>Not signed in, or signed in before and asked to sign in again.</summary>
    SignedOut,
    /// <summary>Waiting for the browser sign-in to finish.</summary>
    SigningIn,
    /// <summary>Signed in and able to spend the account's entitlements.</summary>
    SignedIn,
}

/// <summary>Why the account last stopped being signed in.</summary>
public enum AccountSignOutReason
{
    /// <summary>Not signed out at all, or nothing to say why.</summary>
    None,
    /// <summary>The session ended; signing in again needs no steps.</summary>
    SessionEnded,
    /// <summary>The browser would not grant the connection; the person can retry.</summary>
    SignInRefused,
    /// <summary>The browser could not connect or did not answer in time; the person can retry.</summary>
    SignInFailed,
    /// <summary>The sign-in service could not be reached at all.</summary>
    ServiceUnavailable,
}

/// <summary>One answer from the account profile's read-back.</summary>
public enum AccountProfileStatus
{
    /// <summary>Got an answer; the result carries it.</summary>
    Ok,
    /// <summary>No connection, the wait ran out, or the service answered badly. Try again.</summary>
    NotAvailable,
    /// <summary>The session is gone. Entitlement surfaces clear this one quietly.</summary>
    SignedOut,
    /// <summary>The service said no.</summary>
    Suspended,
    /// <summary>The service has taken part offline; try again later.</summary>
    ServiceUnavailable,
    /// <summary>The picture is bigger than the rule allows.</summary>
    TooLarge,
    /// <summary>The picture is not a kind the account accepts.</summary>
    UnsupportedType,
    /// <summary>Anything else, said plainly.</summary>
    Failed,
}

/// <summary>
/// Why a refresh attempt came back empty-handed.
/// </summary>
public enum AccountTokenFailure
{
    /// <summary>The sign-in service refused the refresh token; the session is ended, sign in again.</summary>
    Rejected,

    /// <summary>The host or an outside party refused the request; the session may still be good.</summary>
    Refused,

    /// <summary>The sign-in service answered badly or the call was cut short; try again.</summary>
    Unavailable,

    /// <summary>Anything else; try again.</summary>
    Failed,
}

/// <summary>
/// How an attempt to open passkey enrolment came out.
/// </summary>
public enum AddPasskeyResult
{
    /// <summary>Handed to Windows; the browser carries the enrolment from here.</summary>
    Opened,

    /// <summary>The session is gone; only sign-in can help.</summary>
    SignedOut,

    /// <summary>The sign-in service is down or slow; a retry may work.</summary>
    ServiceUnavailable,

    /// <summary>The account accepts no new passkeys.</summary>
    Suspended,

    /// <summary>Anything else, including a help page that could not be sent for.</summary>
    Failed,
}

/// <summary>
/// Hands account work off to the browser.
/// </summary>
public interface IAccountHandoff
{
    /// <summary>
    /// Sends the person to the account's passkey enrolment in the browser.
    /// </summary>
    /// <remarks>
    /// Refused when the person is not signed in or the session has stopped working; the caller
    /// can then offer to sign in again instead of pretending the enrolment started.
    /// </remarks>
    Task<AddPasskeyResult> OpenAddPasskeyAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The account's name and picture. Every call carries a fresh sign-in when the stored one has
/// run out, so the person is never asked what SimOS could have done itself, and never told a
/// refusal is a connection problem when it is not.
/// </summary>
public interface IAccountProfileClient
{
    /// <summary>Reads the current name, passkey summary, and picture page.</summary>
    Task<AccountProfileResponse<AccountProfile>> GetProfileAsync(CancellationToken cancellationToken);

    /// <summary>Reads the current picture bytes.</summary>
    Task<AccountProfileResponse<byte[]>> GetPhotoAsync(CancellationToken cancellationToken);

    /// <summary>Replaces the picture with the given JPEG bytes.</summary>
    Task<AccountProfileStatus> SetPhotoAsync(byte[] jpeg, CancellationToken cancellationToken);

    /// <summary>Removes the picture the account holds; SimOS then falls back to the letter.</summary>
    Task<AccountProfileStatus> RemovePhotoAsync(CancellationToken cancellationToken);
}
