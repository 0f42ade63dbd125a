/*
 * Decides whether a path can be changed by anyone other than LocalSystem, the Administrators group
 * or one fixed service SID. The path is first resolved to a full path. Its access rules and owner
 * are then read, and CheckSecurity scans the allow rules that apply to the object itself. The scan
 * refuses at the first rule that grants a changing right to an untrusted SID, and then refuses if
 * the owner is untrusted. Errors while resolving or inspecting the path are returned as refusals
 * instead of being thrown.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace SimOs.Shared.Security;

public static class InstallationDirectoryTrust
{
    /// <summary>
    /// A rule or owner matching one of these three SIDs does not count against the path. The last
    /// one is given as a literal SID string.
    /// </summary>
    private static readonly SecurityIdentifier[] TrustedIdentities =
    {
        new(WellKnownSidType.LocalSystemSid, null),
        new(WellKnownSidType.BuiltinAdministratorsSid, null),
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"),
    };

    public static DirectoryWriteTrustResult CheckWritableByUnprivilegedIdentity(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return DirectoryWriteTrustResult.Refused("Directory path is empty.");

        string path;
        // A relative path is resolved against the current directory. A malformed path becomes a
        // refusal here.
        try { path = Path.GetFullPath(directory); }
        catch (Exception ex) { return DirectoryWriteTrustResult.Refused("Directory path could not be resolved: " + ex.Message); }

        try
        {
            if (Directory.Exists(path))
            {
                var info = new DirectoryInfo(path);
                return CheckSecurity(info.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner));
            }
            // A path that names a file rather than a directory is judged by the file's own access
            // rules.
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                return CheckSecurity(info.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner));
            }
            // A missing path is refused, never allowed.
            return DirectoryWriteTrustResult.Refused("Directory does not exist: " + path);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is SystemException)
        {
            return DirectoryWriteTrustResult.Refused("Directory access rules could not be inspected: " + ex.Message);
        }
    }

    internal static DirectoryWriteTrustResult CheckSecurity(FileSystemSecurity security)
    {
        // Both explicit and inherited rules are read as SIDs, so they can be compared by value
        // with the trusted list.
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            // Inherit-only rules apply only to children, not to this object, so they are skipped.
            if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
            if (!GrantsWriteAccess(rule.FileSystemRights)) continue;
            // A rule whose identity is not a SID gives null here, and is treated as untrusted.
            if (IsTrustedIdentity(rule.IdentityReference as SecurityIdentifier)) continue;
            return DirectoryWriteTrustResult.Refused("Directory grants write access to " + rule.IdentityReference.Value + ".");
        }

        // The owner can always rewrite the access rules, so an untrusted owner is refused even
        // when no rule grants write access.
        var owner = security.GetOwner(typeof(SecurityIdentifier));
        var ownerSid = owner as SecurityIdentifier;
        if (!IsTrustedIdentity(ownerSid))
        {
            return DirectoryWriteTrustResult.Refused("Directory owner is not a system or administrator identity: " + (owner?.Value ?? "none") + ".");
        }

        return DirectoryWriteTrustResult.Allowed();
    }

    /// <summary>
    /// The mask includes WriteData, which shares its bit with CreateFiles. The raw generic write
    /// and generic-all bits are checked as well. For example, Modify matches, but ReadAndExecute
    /// does not.
    /// </summary>
    private static bool GrantsWriteAccess(FileSystemRights rights)
    {
        const int GenericWrite = 0x40000000;
        const int GenericAll = 0x10000000;
        const FileSystemRights mutableRights = FileSystemRights.CreateFiles
            | FileSystemRights.AppendData
            | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.WriteAttributes
            | FileSystemRights.Delete
            | FileSystemRights.ChangePermissions
            | FileSystemRights.TakeOwnership;
        const FileSystemRights genericWrite = (FileSystemRights)(GenericWrite | GenericAll);
        return (rights & mutableRights) != 0 || (rights & genericWrite) != 0;
    }

    private static bool IsTrustedIdentity(SecurityIdentifier? sid)
    {
        return sid is not null && Array.Exists(TrustedIdentities, trusted => trusted.Equals(sid));
    }
}

/// <summary>
/// Reason is empty when IsTrusted is true.
/// </summary>
public sealed record DirectoryWriteTrustResult(bool IsTrusted, string Reason)
{
    public static DirectoryWriteTrustResult Allowed() => new(true, string.Empty);
    public static DirectoryWriteTrustResult Refused(string reason) => new(false, reason);
}
