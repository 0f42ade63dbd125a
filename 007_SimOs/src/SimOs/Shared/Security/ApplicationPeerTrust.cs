/*
 * Decides whether a peer executable may be accepted by running three checks in a fixed order. The
 * expected install directory must resolve and pass InstallationDirectoryTrust's unprivileged-write
 * check, the peer file must pass Authenticode verification, and the signer subject must carry the
 * pinned common name. The first check that fails ends the call with a refusal whose reason names
 * that check.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace SimOs.Shared.Security
{
    /// <summary>
    /// Outcome of VerifyPeer: Reason is empty when IsTrusted is true, and otherwise holds the text
    /// of the first check that refused.
    /// </summary>
    public sealed record ApplicationPeerTrustResult(bool IsTrusted, string Reason)
    {
        public static ApplicationPeerTrustResult Allowed() => new(true, string.Empty);

        public static ApplicationPeerTrustResult Refused(string reason) => new(false, reason);
    }

    /// <summary>
    /// Authenticates the sibling executable before two co-located IXTADOR applications
    /// exchange privileged launch requests.
    /// </summary>
    public static class ApplicationPeerTrust
    {
        /// <summary>
        /// Matched exactly against the common name (CN) of the signer subject.
        /// </summary>
        private const string PublisherSubjectFragment = "Talneria Sim Industries";

        /// <summary>
        /// Accepts only a signed peer from the expected installation directory when
        /// that installation directory is protected from unprivileged writes.
        /// </summary>
        public static ApplicationPeerTrustResult VerifyPeer(
            string processPath,
            string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
            {
                return ApplicationPeerTrustResult.Refused(
                    "Expected install directory is unavailable.");
            }

            string expectedDirectory;
            try
            {
                // Turns a relative or dotted path into an absolute one so the directory check
                // looks at the real location; a malformed path throws here and becomes a refusal
                // instead of an exception for the caller.
                expectedDirectory = Path.GetFullPath(installDirectory);
            }
            catch (Exception ex)
            {
                return ApplicationPeerTrustResult.Refused(
                    "Expected install directory could not be resolved: " + ex.Message);
            }

            var directoryTrust = InstallationDirectoryTrust
                .CheckWritableByUnprivilegedIdentity(expectedDirectory);
            if (!directoryTrust.IsTrusted)
            {
                return ApplicationPeerTrustResult.Refused(
                    "Install directory is writable by an unprivileged identity: " +
                    directoryTrust.Reason);
            }

            // Reached only once the directory check passes; on failure the verifier's own reason
            // text is appended to the refusal.
            var signatureTrust = AuthenticodeSignatureVerifier.VerifyFile(processPath);
            if (!signatureTrust.IsValid)
            {
                return ApplicationPeerTrustResult.Refused(
                    "Peer Authenticode verification failed: " + signatureTrust.Reason);
            }

            if (!SubjectMatchesPublisher(signatureTrust.Subject))
            {
                return ApplicationPeerTrustResult.Refused(
                    "Peer signer is not the pinned publisher: " + signatureTrust.Subject);
            }

            return ApplicationPeerTrustResult.Allowed();
        }

        private static bool SubjectMatchesPublisher(string? subject)
        {
            // Parses the subject and accepts it only if some single-valued relative name has type
            // CN and a value equal to the pinned string under case-sensitive ordinal comparison; a
            // CN inside a multi-valued RDN, or an O or OU holding the same text, does not match.
            return subject != null && new X500DistinguishedName(subject).EnumerateRelativeDistinguishedNames().Any(rdn =>
                !rdn.HasMultipleElements && rdn.GetSingleElementType().FriendlyName == "CN" && rdn.GetSingleElementValue() == PublisherSubjectFragment);
        }
    }
}
