namespace SimOs.Services.Account;

/// <summary>A token could not be had for a reason other than being signed out; Failure says which.</summary>
public sealed class AccountTokenException : Exception
{
    public AccountTokenException(AccountTokenFailure failure, string? message = null, Exception? innerException = null)
        : base(message ?? $"The account token could not be obtained ({failure}).", innerException)
    {
        Failure = failure;
    }

    public AccountTokenFailure Failure { get; }
}
