/*
 * Holds the result of a signature check. A valid result carries the signer's subject, thumbprint
 * and issuer with an empty reason. A failed result carries only the reason.
 */
namespace SimOs.Shared.Security;

public sealed record AuthenticodeVerificationResult(
    bool IsValid,
    string Reason,
    string? Subject,
    string? Thumbprint,
    string? Issuer)
{
    public static AuthenticodeVerificationResult Valid(string subject, string thumbprint, string issuer) =>
        new(true, string.Empty, subject, thumbprint, issuer);

    public static AuthenticodeVerificationResult Failed(string reason) =>
        new(false, reason, null, null, null);
}
