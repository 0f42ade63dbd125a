/*
 * Result of validating a file copy, optionally carrying the verified SHA-256 and signer subject;
 * it converts from, and deconstructs to, an (IsValid, Error) pair.
 */
namespace SimOs.Helper;

internal sealed record CopyFileValidation(bool IsValid, string Error, string? VerifiedSha256 = null, string? SignerSubject = null)
{
    public static implicit operator CopyFileValidation((bool IsValid, string Error) result)
        => new(result.IsValid, result.Error);

    public static CopyFileValidation VerifiedSource(string verifiedSha256, string signerSubject)
        => new(true, null!, verifiedSha256, signerSubject);

    public void Deconstruct(out bool isValid, out string error)
    {
        isValid = IsValid;
        error = Error;
    }
}
