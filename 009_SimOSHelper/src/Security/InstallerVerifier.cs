using System.IO;
using System.Security.Cryptography;

namespace SimOs.Helper.Security;

/// <summary>
/// Verifies the authenticity and integrity of simulator installers before they
/// are staged into the privileged helper's Windows-only installer directory.
/// This prevents swapping an allow-listed installer filename with a malicious
/// executable outside the manifest, even if the path check passes.
/// </summary>
internal static class InstallerVerifier
{
    private const string SimHubSignerSubject = "CN=Example Publisher, O=Example Publisher, S=Nord, C=FR";
    private const string IxtadorSignerSubject = "CN=Example Vendor LLC, O=Example Vendor LLC, S=Texas, C=US, OID.2.5.4.15=Private Organization, OID.1.3.6.1.4.1.311.60.2.1.2=Texas, OID.1.3.6.1.4.1.311.60.2.1.3=US, SERIALNUMBER=0000000000";
    private const string Usbd480SignerSubject = "CN=LCDInfo Oy, O=LCDInfo Oy, L=Vainikkala, C=FI, PostalCode=54270, STREET=Jussilantie 314, SERIALNUMBER=2455176-3, OID.1.3.6.1.4.1.311.60.2.1.3=FI, OID.2.5.4.15=Private Organization";
    private const string VoCoreSetupSha256 = "EE96920EFE9B54EC3DEDBEC544709722992C9134BF4FA2F18ECBAAEFCC2870D3";
    private const string Usbd480SetupSha256 = "D36D9FEC31234EAD865E6BD1CBB2A77AC77E377C63994692D4FC952270E0E2F3";

    private static readonly string StagingRoot = Path.GetFullPath(
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "IXTADOR simOS", "Installer"));

    /// <summary>
    /// Exact installer switch sets that may be passed to a staged installer.
    /// </summary>
    internal static readonly string[] AllowedArgSets =
    [
        string.Empty,
        "/SP- /VERYSILENT /RESTARTAPPLICATIONS /NOCANCEL /NORESTART /TASKS=\"firewall,redist,desktopicon\"",
        "/SP- /VERYSILENT /RESTARTAPPLICATIONS /NOCANCEL /NORESTART",
        "/S",
    ];

    public static string ComputeSha256(Stream stream)
    {
        return System.Convert.ToHexString(SHA256.HashData(stream));
    }

    public static (bool Valid, string Reason) ValidateArgs(string? args)
    {
        var actual = args ?? string.Empty;
        foreach (var allowed in AllowedArgSets)
        {
            // Matching is exact and ordinal: switch order, spacing and case must equal one allowed
            // set. A null argument string is treated as empty, which is itself allowed.
            if (string.Equals(actual, allowed, StringComparison.Ordinal))
                return (true, string.Empty);
        }
        return (false, $"Arguments do not match an allowed set: \"{actual}\"");
    }

    public static (bool Valid, string Reason) VerifyHash(string filePath, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
            return (false, "Expected SHA-256 was not provided");

        // SHA-256 hex is exactly 64 characters. Anything else is a malformed input
        // from a caller that should have provided a real hash, so refuse rather than
        // silently treating an empty or short string as a vacuous success.
        if (expectedSha256.Length != 64)
            return (false, "Expected SHA-256 is not a 64-character hex value");

        if (!File.Exists(filePath))
            return (false, "File does not exist");

        string actual;
        try
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                actual = ComputeSha256(stream);
            }
        }
        catch (Exception ex)
        {
            return (false, $"Hash computation failed: {ex.Message}");
        }

        // Hex case differs between sources, so the comparison ignores case; ToHexString produces
        // upper case.
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            return (false, "SHA-256 mismatch");

        return (true, string.Empty);
    }

    private static readonly InstallerAuthenticityRule[] AuthenticityRules =
    [
        new(
            FileNamePattern: "VOCOREScreenSetup.exe",
            PinnedSha256: VoCoreSetupSha256,
            SignerSubjects: Array.Empty<string>()),
        new(
            FileNamePattern: "USBD480ScreenSetup.exe",
            PinnedSha256: Usbd480SetupSha256,
            SignerSubjects: [Usbd480SignerSubject]),
        new(
            FileNamePattern: "USBD480_installer_win10.exe",
            PinnedSha256: Usbd480SetupSha256,
            SignerSubjects: [Usbd480SignerSubject]),
        new(
            FileNamePattern: "SimHubSetup_*.exe",
            PinnedSha256: null,
            SignerSubjects: [SimHubSignerSubject]),
    ];

    public static InstallerAuthenticityResult VerifyInstallerAuthenticity(string filePath)
        => VerifyInstallerAuthenticity(
            filePath,
            AuthenticityRules,
            SimOs.Shared.Security.AuthenticodeSignatureVerifier.VerifyFile);

    private static readonly InstallerAuthenticityRule[] PluginAuthenticityRules =
    [
        new(
            FileNamePattern: "IXTADOR.simOS.Companion.dll",
            PinnedSha256: null,
            SignerSubjects: [IxtadorSignerSubject]),
    ];

    /// <summary>
    /// Verifies a companion plugin DLL against the plugin signer manifest.
    /// </summary>
    internal static InstallerAuthenticityResult VerifyPluginAuthenticity(
        string filePath,
        Func<string, SimOs.Shared.Security.AuthenticodeVerificationResult> signatureVerifier)
        => VerifyInstallerAuthenticity(filePath, PluginAuthenticityRules, signatureVerifier);

    // Overload with an explicit rules list and signature verifier; the public
    // overload passes the production defaults.
    internal static InstallerAuthenticityResult VerifyInstallerAuthenticity(
        string filePath,
        IReadOnlyList<InstallerAuthenticityRule> rules,
        Func<string, SimOs.Shared.Security.AuthenticodeVerificationResult> signatureVerifier)
    {
        if (!File.Exists(filePath))
            return InstallerAuthenticityResult.Refused("Installer does not exist.");

        var fileName = Path.GetFileName(filePath);
        InstallerAuthenticityRule? matched = null;
        // The first matching rule wins, so rule order matters if a wildcard pattern could also
        // match an exact name.
        foreach (var rule in rules)
        {
            if (MatchesPattern(fileName, rule.FileNamePattern))
            {
                matched = rule;
                break;
            }
        }

        // A file name absent from the manifest is refused before it is hashed or its signature
        // checked.
        if (matched == null)
            return InstallerAuthenticityResult.Refused($"Installer is not in the trusted manifest: {fileName}");

        string sha;
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            sha = ComputeSha256(stream);
        }
        catch (Exception ex)
        {
            return InstallerAuthenticityResult.Refused($"Installer hash computation failed: {ex.Message}");
        }

        // A null pin skips the hash comparison; such a rule then relies on the signer check alone.
        // The hash is still computed and returned in the result.
        if (matched.PinnedSha256 != null &&
            !sha.Equals(matched.PinnedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return InstallerAuthenticityResult.Refused(
                "Installer SHA-256 does not match the trusted manifest.");
        }

        // A rule with no signer subjects is trusted on its pinned hash alone and the signature
        // verifier is never called.
        if (matched.SignerSubjects.Count == 0)
            return InstallerAuthenticityResult.Trusted(sha);

        var signature = signatureVerifier(filePath);
        if (!signature.IsValid)
            return InstallerAuthenticityResult.Refused($"Installer Authenticode verification failed: {signature.Reason}");

        foreach (var trusted in matched.SignerSubjects)
        {
            // Subjects are compared ordinally against the whole distinguished name, so a
            // difference in order, spacing or case refuses the file.
            if (string.Equals(signature.Subject, trusted, StringComparison.Ordinal))
                return InstallerAuthenticityResult.Trusted(sha, signature.Subject);
        }

        return InstallerAuthenticityResult.Refused($"Installer signer is not trusted: {signature.Subject}");
    }

    /// <summary>
    /// Copies a verified source installer to a randomly named staging directory under
    /// <c>%ProgramData%\IXTADOR simOS\Installer\&lt;guid&gt;\</c>, verifies the staged copy by
    /// re-reading it from disk, and returns the staged absolute path. The staging directory
    /// is created with an explicit Administrators=FullControl + SYSTEM=FullControl ACL.
    /// </summary>
    public static (bool Success, string Reason, string? StagedPath) StageVerifiedInstaller(string sourcePath, string expectedSha256)
    {
        return StageVerifiedFile(sourcePath, expectedSha256, ".exe", CreateSecureStagingDirectory);
    }

    /// <summary>
    /// Copies a verified source file into the protected helper staging directory,
    /// naming the staged copy with the given <paramref name="extension"/>.
    /// </summary>
    public static (bool Success, string Reason, string? StagedPath) StageVerifiedFile(
        string sourcePath,
        string expectedSha256,
        string extension)
    {
        return StageVerifiedFile(sourcePath, expectedSha256, extension, CreateSecureStagingDirectory);
    }

    /// <summary>
    /// Removes a staged file's directory (the GUID-named folder under <c>%ProgramData%\IXTADOR simOS\Installer\</c>).
    /// A missing path, a missing directory or a failed delete are ignored.
    /// </summary>
    public static void CleanupStaged(string? stagedPath)
    {
        if (string.IsNullOrEmpty(stagedPath)) return;
        var dir = Path.GetDirectoryName(stagedPath);
        if (dir == null) return;
        if (!Directory.Exists(dir)) return;
        // Deletes the whole parent folder recursively, so this must only be given a path whose
        // parent is a staging folder created for it.
        try { Directory.Delete(dir, recursive: true); } catch { /* best effort */ }
    }

    /// <summary>
    /// Stages an installer into the directory returned by <paramref name="stagingDirectoryFactory"/>.
    /// </summary>
    internal static (bool Success, string Reason, string? StagedPath) StageVerifiedInstaller(
        string sourcePath,
        string expectedSha256,
        Func<string> stagingDirectoryFactory)
    {
        return StageVerifiedFile(sourcePath, expectedSha256, ".exe", stagingDirectoryFactory);
    }

    /// <summary>
    /// Generic, directory-agnostic stage entry. The <paramref name="stagingDirectoryFactory"/>
    /// is responsible for returning an existing absolute directory.
    /// <see cref="CreateSecureStagingDirectory"/> supplies the production
    /// <c>%ProgramData%\IXTADOR simOS\Installer\&lt;guid&gt;\</c> default.
    /// </summary>
    internal static (bool Success, string Reason, string? StagedPath) StageVerifiedFile(
        string sourcePath,
        string expectedSha256,
        string extension,
        Func<string> stagingDirectoryFactory)
    {
        // The same 64-character rule as VerifyHash is applied before any directory is created, so
        // a bad hash never leaves an empty staging folder behind.
        if (string.IsNullOrWhiteSpace(expectedSha256) || expectedSha256.Length != 64)
            return (false, "Expected SHA-256 was not provided or is malformed", null);

        if (!File.Exists(sourcePath))
            return (false, "Source installer does not exist", null);

        string staging;
        try
        {
            staging = stagingDirectoryFactory();
        }
        catch (Exception ex)
        {
            return (false, $"Could not create staging directory: {ex.Message}", null);
        }

        var stagedFileName = $"{Guid.CreateVersion7():N}{extension}";
        // The staged name is a fresh GUID plus the caller's extension, so it never carries the
        // source file name and never collides with an earlier staged copy.
        var stagedPath = Path.Combine(staging, stagedFileName);

        try
        {
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var sha = ComputeSha256(source);
                if (!sha.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                    return (false, "SHA-256 mismatch", null);

                // The hash pass leaves the stream at its end; rewinding lets the same open handle
                // be copied, so the bytes copied are read through the handle that was just hashed.
                source.Position = 0;
                // CreateNew fails if the name already exists instead of overwriting, and
                // FileShare.None keeps other writers out while the copy is written.
                using var dest = new FileStream(stagedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                source.CopyTo(dest);
            }
        }
        catch (Exception ex)
        {
            // Any failure after the staging directory exists removes that whole directory,
            // including a partly written copy.
            CleanupStaged(stagedPath);
            return (false, $"Staging failed: {ex.Message}", null);
        }

        // Re-verify the staged copy from disk before allowing launch.
        var (verified, reason) = VerifyHash(stagedPath, expectedSha256);
        if (!verified)
        {
            CleanupStaged(stagedPath);
            return (false, $"Staged copy verification failed: {reason}", null);
        }

        return (true, string.Empty, stagedPath);
    }

    // Creates the GUID staging directory with explicit Administrators=FullControl +
    // SYSTEM=FullControl ACLs and no inheritance from the staging root.
    private static string CreateSecureStagingDirectory()
    {
        var guidDir = Path.Combine(StagingRoot, Guid.CreateVersion7().ToString("N"));
        var dirSecurity = new System.Security.AccessControl.DirectorySecurity();
        // Protecting the ACL with no preserved inheritance drops every rule inherited from the
        // staging root, leaving only the two explicit entries below.
        dirSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        // The root gets the same restricted ACL and an Administrators owner, replacing whatever
        // owner and permissions it had if it already existed.
        dirSecurity.SetOwner(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null));
        Directory.CreateDirectory(StagingRoot).SetAccessControl(dirSecurity);

        // The ACL is applied as the directory is created rather than afterwards, so the folder
        // never exists with inherited permissions.
        dirSecurity.CreateDirectory(guidDir);
        return guidDir;
    }

    private static bool MatchesPattern(string fileName, string pattern)
    {
        // Single "*" wildcard: the name must start with the part before it and end with the part after it
        var wildcardIdx = pattern.IndexOf('*', StringComparison.Ordinal);
        // With no wildcard the whole name must match, ignoring case.
        if (wildcardIdx < 0)
            return fileName.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        var prefix = pattern[..wildcardIdx];
        var suffix = pattern[(wildcardIdx + 1)..];
        // Prefix and suffix are checked independently, so for "SimHubSetup_*.exe" the name
        // "SimHubSetup_.exe" also matches; a second "*" would be taken literally in the suffix.
        return fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed record InstallerAuthenticityRule(
    string FileNamePattern,
    string? PinnedSha256,
    IReadOnlyList<string> SignerSubjects);

internal sealed record InstallerAuthenticityResult(
    bool Allowed,
    string Reason,
    string? VerifiedSha256,
    string? SignerSubject = null)
{
    public static InstallerAuthenticityResult Trusted(string verifiedSha256, string? signerSubject = null)
        => new(true, string.Empty, verifiedSha256, signerSubject);

    public static InstallerAuthenticityResult Refused(string reason)
        => new(false, reason, null);
}
