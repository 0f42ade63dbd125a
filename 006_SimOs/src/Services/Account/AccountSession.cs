using SimOs.Core.Logging;

namespace SimOs.Services.Account;

/// <summary>
/// The one account session of the app: the browser sign-in through <see cref="IAccountTokenClient"/>,
/// the refresh token in <see cref="DpapiTokenStore"/>, and the access token in memory.
/// </summary>
public sealed class AccountSession : IAccountSession
{
    /// <summary>An access token this close to expiry is refreshed before use.</summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(1);

    private readonly IAccountTokenClient _tokens;
    private readonly DpapiTokenStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter? _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private StoredAccount? _account;
    private bool _initialized;
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAt;

    public AccountSession(IAccountTokenClient tokens, DpapiTokenStore store, ILoggerAdapter<AccountSession>? logger = null)
        : this(tokens, store, TimeProvider.System, logger)
    {
    }

    internal AccountSession(IAccountTokenClient tokens, DpapiTokenStore store, TimeProvider timeProvider, ILoggerAdapter? logger)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public event EventHandler? StateChanged;

    public AccountState State { get; private set; } = new(AccountStatus.SignedOut);

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Read once: a later call finds the session as sign-in and sign-out left it.
            if (_initialized)
                return;
            _initialized = true;
            _account = _store.Load();
            if (_account is not null)
                SetState(new AccountState(AccountStatus.SignedIn, _account.AccountId, _account.Email));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AccountState> SignInAsync(CancellationToken cancellationToken)
    {
        SetState(new AccountState(AccountStatus.SigningIn));
        AccountSignIn signIn;
        try
        {
            signIn = await _tokens.SignInInteractivelyAsync(Environment.MachineName, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            SetState(new AccountState(AccountStatus.SignedOut, Reason: AccountSignOutReason.SignInFailed));
            throw;
        }

        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            if (signIn.Tokens is { AccessToken: { } access, RefreshToken: { } refresh } tokens)
            {
                _account = new StoredAccount(refresh, signIn.AccountId, signIn.Email);
                _store.Save(_account);
                _accessToken = access;
                _accessTokenExpiresAt = tokens.ExpiresAt;
                SetState(new AccountState(AccountStatus.SignedIn, signIn.AccountId, signIn.Email));
            }
            else
            {
                _logger?.LogInformation("The account sign-in did not finish: {0}", signIn.Failure);
                SetState(new AccountState(AccountStatus.SignedOut, Reason: signIn.Failure == AccountSignOutReason.None
                    ? AccountSignOutReason.SignInFailed
                    : signIn.Failure));
            }
        }
        finally
        {
            _gate.Release();
        }

        return State;
    }

    public async Task SignOutAsync()
    {
        string? refresh;
        await _gate.WaitAsync();
        try
        {
            refresh = _account?.RefreshToken;
            Forget(AccountSignOutReason.None);
        }
        finally
        {
            _gate.Release();
        }

        if (refresh is null)
            return;
        try
        {
            await _tokens.RevokeAsync(refresh, CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The local session is gone either way; the service lets an unused token lapse.
            _logger?.LogWarning("The refresh token could not be revoked ({0})", ex.GetType().Name);
        }
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_account is null)
                return null;
            if (_accessToken is not null && _timeProvider.GetUtcNow() < _accessTokenExpiresAt - ExpiryMargin)
                return _accessToken;
            return await RefreshLockedAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string?> RenewAccessTokenAsync(string rejectedAccessToken, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_account is null)
                return null;
            // Another caller may have renewed it already.
            if (_accessToken is not null && _accessToken != rejectedAccessToken)
                return _accessToken;
            return await RefreshLockedAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string?> RefreshLockedAsync(CancellationToken cancellationToken)
    {
        _accessToken = null;
        AccountTokens tokens = await _tokens.RefreshAsync(_account!.RefreshToken, cancellationToken);
        if (tokens.AccessToken is null)
        {
            AccountTokenFailure failure = tokens.Failure ?? AccountTokenFailure.Failed;
            if (failure == AccountTokenFailure.Rejected)
            {
                _logger?.LogInformation("The account session ended: the refresh token was refused");
                Forget(AccountSignOutReason.SessionEnded);
                return null;
            }

            throw new AccountTokenException(failure);
        }

        if (tokens.RefreshToken is { } rotated && rotated != _account.RefreshToken)
        {
            _account = _account with { RefreshToken = rotated };
            _store.Save(_account);
        }

        _accessToken = tokens.AccessToken;
        _accessTokenExpiresAt = tokens.ExpiresAt;
        return _accessToken;
    }

    private void Forget(AccountSignOutReason reason)
    {
        _account = null;
        _accessToken = null;
        _store.Clear();
        SetState(new AccountState(AccountStatus.SignedOut, Reason: reason));
    }

    private void SetState(AccountState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
