using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using SimOs.Core.Logging;

namespace SimOs.Core.Network
{
    /// <summary>
    /// Verifies a downloaded update file against the SHA256 the update service published for it.
    /// </summary>
    /// <remarks>
    /// The check is advisory and only covers integrity: the digest travels with the update document
    /// over the same connection, so it cannot authenticate a different file served on the same
    /// route. A document that omits <c>SHA256</c> leaves the update unverified.
    /// </remarks>
    internal static class UpdateChecksumVerifier
    {
        /// <summary>
        /// Name of the document key the service publishes the digest under.
        /// </summary>
        internal const string ChecksumKey = "SHA256";

        /// <summary>
        /// Length of a SHA256 digest rendered as hex.
        /// </summary>
        private const int HexDigestLength = 64;

        /// <summary>
        /// Reads the published SHA256 out of an update document, trimmed and checked to be a well-formed
        /// 64-character hex digest. Returns <c>null</c> when the key is absent or malformed, which the
        /// caller treats as "no verification data".
        /// </summary>
        internal static string? ReadPublishedChecksum(IReadOnlyDictionary<string, string>? updateInfo)
        {
            // A null document or one without the key yields null, which the caller takes as no
            // verification data rather than as a failed check.
            if (updateInfo == null || !updateInfo.TryGetValue(ChecksumKey, out string? raw))
            {
                return null;
            }

            // Trimmed first so surrounding whitespace, such as a trailing newline in the document
            // value, does not fail the 64-character length check.
            string candidate = raw.Trim();
            if (!IsHexDigest(candidate))
            {
                return null;
            }

            return candidate;
        }

        /// <summary>
        /// Streams a file through SHA256 and renders the digest as hex; it is compared with the
        /// published digest regardless of case.
        /// </summary>
        internal static string ComputeFileChecksum(string filePath)
        {
            using FileStream stream = File.OpenRead(filePath);
            byte[] digest = SHA256.HashData(stream);
            // 32 digest bytes render as 64 hex characters, matching HexDigestLength. The output is
            // uppercase.
            return Convert.ToHexString(digest);
        }

        /// <summary>
        /// Computes the downloaded file's digest and logs whether it matches the published one.
        /// A verification failure (an unreadable file, a digest mismatch) is reported to the log
        /// rather than thrown.
        /// </summary>
        /// <returns><c>true</c> when the file matched <paramref name="publishedChecksum"/>; otherwise
        /// <c>false</c> (mismatch or an unreadable file).</returns>
        internal static bool VerifyDownload(ILoggerAdapter logger, string component, string filePath, string publishedChecksum)
        {
            string computed;
            try
            {
                // A missing file or directory raises an IOException and is caught below. Other
                // exception types, such as an argument error for an empty path, propagate.
                computed = ComputeFileChecksum(filePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogError(
                    "Could not read the downloaded {Component} file to verify its checksum: {Message}",
                    component,
                    ex.Message);
                return false;
            }

            // The comparison ignores case because the computed digest is uppercase while a
            // published one may be lowercase, e.g. "AB01..." against "ab01...".
            if (string.Equals(computed, publishedChecksum, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogInformation(
                    "{Component} download matched its published SHA256 {Published}.",
                    component,
                    publishedChecksum);
                return true;
            }

            logger.LogInformation(
                "{Component} download failed its SHA256 check. Published {Published}, downloaded {Computed}.",
                component,
                publishedChecksum,
                computed);
            return false;
        }

        private static bool IsHexDigest(string value)
        {
            if (value.Length != HexDigestLength)
            {
                return false;
            }

            foreach (char c in value)
            {
                // IsAsciiHexDigit accepts only 0-9, a-f and A-F. Both cases pass, and non-ASCII
                // digits are rejected.
                if (!char.IsAsciiHexDigit(c))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
