using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// A named AppContainer capability profile. The profile is unprivileged and gives the render worker a
/// stable principal for object ACLs and deny rules. The profile exists until deleted, so each worker
/// owner removes the folder grant and profile when the worker stops.
/// </summary>
internal sealed class AppContainerProfile : IDisposable
{
    private const string ProfileDisplayName = "IXTADOR simOS render worker";
    private const string ProfileDescription = "Renders dashboards";

    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint GenericExecute = 0x20000000;
    private const uint GenericAll = 0x10000000;
    private const uint FileGenericRead = 0x00120089;
    private const uint FileGenericWrite = 0x00120116;
    private const uint FileGenericExecute = 0x001200A0;
    private const uint FileAllAccess = 0x001F01FF;
    /// <summary>
    /// Deny bits that count as blocking read/execute in HasFolderAccess; a deny rule sharing none
    /// of them is ignored.
    /// </summary>
    private const uint BlockingDenyRights = 0x001000A9;

    private static readonly SecurityIdentifier AllRestrictedApplicationPackages = new("S-1-15-2-2");

    private nint _sid;

    private AppContainerProfile(string name, nint sid)
    {
        Name = name;
        _sid = sid;
        SidString = RenderWorkerNative.SidToString(sid);
        Sid = new SecurityIdentifier(SidString);
    }

    /// <summary>The profile name.</summary>
    public string Name { get; }

    /// <summary>The AppContainer SID of the profile.</summary>
    public SecurityIdentifier Sid { get; }

    /// <summary>Same value as <see cref="Sid"/>, in string form.</summary>
    public string SidString { get; }

    /// <summary>The raw AppContainer SID pointer for the `SECURITY_CAPABILITIES` struct. It remains owned
    /// and freed by this profile.</summary>
    public nint SidPointer => _sid;

    /// <summary>
    /// Creates the AppContainer profile, or opens it when a previous attempt already registered it.
    /// Only HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS) is handled as opening an existing profile.
    /// </summary>
    /// <exception cref="InvalidOperationException">The profile could not be created or opened.</exception>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Ownership transfers to the returned profile, which frees the SID in Dispose.")]
    public static AppContainerProfile CreateOrOpen(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        int hr = RenderWorkerNative.CreateAppContainerProfile(
            name,
            ProfileDisplayName,
            ProfileDescription,
            0,
            0,
            out nint sid);

        // 0x800700B7 is HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS); any other failure code falls
        // through and throws below.
        if (hr == unchecked((int)0x800700B7))
        {
            hr = RenderWorkerNative.DeriveAppContainerSidFromAppContainerName(name, out sid);
        }

        if (hr != 0)
        {
            throw new InvalidOperationException(
                $"The AppContainer profile '{name}' could not be created (0x{hr:X8}).");
        }

        // If building the managed SIDs throws, the native SID has no owner yet and must be freed
        // here.
        try
        {
            return new AppContainerProfile(name, sid);
        }
        catch
        {
            RenderWorkerNative.FreeSid(sid);
            throw;
        }
    }

    /// <summary>
    /// Deletes the AppContainer profile by name.
    /// Returns the original HRESULT so callers can treat already-missing as idempotent success.
    /// </summary>
    public static int Delete(string name) => RenderWorkerNative.DeleteAppContainerProfile(name);

    /// <summary>
    /// Ensures the SID has read/execute on the folder and, by inheritance, on its contents.
    /// Returns true when a rule had to be added, false when the existing rules already grant access.
    /// </summary>
    public static bool EnsureFolderAccess(string directory, SecurityIdentifier sid)
    {
        var directoryInfo = new DirectoryInfo(directory);
        var security = directoryInfo.GetAccessControl();
        if (HasFolderAccess(security, sid))
        {
            return false;
        }

        // The added rule is exactly FolderRule, so RemoveFolderAccess can later remove it with a
        // specific match.
        security.AddAccessRule(FolderRule(sid));
        directoryInfo.SetAccessControl(security);
        return true;
    }

    /// <summary>Removes a folder ACE that this worker added for its AppContainer SID.</summary>
    public static void RemoveFolderAccess(string directory, SecurityIdentifier sid)
    {
        var directoryInfo = new DirectoryInfo(directory);
        var security = directoryInfo.GetAccessControl();
        // RemoveAccessRuleSpecific only removes an ACE that matches FolderRule exactly, leaving
        // other rules for the SID in place.
        security.RemoveAccessRuleSpecific(FolderRule(sid));
        directoryInfo.SetAccessControl(security);
    }

    /// <summary>Frees the SID allocated by CreateAppContainerProfile or
    /// DeriveAppContainerSidFromAppContainerName. It does not delete the profile.</summary>
    public void Dispose()
    {
        nint sid = _sid;
        // Zeroing first makes a second Dispose a no-op instead of a double free.
        _sid = 0;
        if (sid != 0)
        {
            _ = RenderWorkerNative.FreeSid(sid);
        }
    }

    /// <summary>
    /// True when allow rules for the SID or ALL RESTRICTED APPLICATION PACKAGES grant read/execute on the
    /// folder itself and inherit it to its children, and no deny rule for them blocks that access.
    /// Generic rights are mapped to their file rights before the check.
    /// </summary>
    private static bool HasFolderAccess(DirectorySecurity security, SecurityIdentifier sid)
    {
        bool requiredAccess = false;
        bool inheritance = false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
            includeExplicit: true,
            includeInherited: true,
            typeof(SecurityIdentifier)))
        {
            // Rules for ALL RESTRICTED APPLICATION PACKAGES also apply to the worker's
            // AppContainer token, so both identities count.
            if (!rule.IdentityReference.Equals(sid) &&
                !rule.IdentityReference.Equals(AllRestrictedApplicationPackages))
            {
                continue;
            }

            uint rights = MapGenericRights((uint)rule.FileSystemRights);
            if (rule.AccessControlType == AccessControlType.Deny)
            {
                // Any matching deny rule that touches a required bit fails the whole check,
                // whatever allow rules also exist.
                if ((rights & BlockingDenyRights) != 0)
                {
                    return false;
                }

                continue;
            }

            // The rule must carry every required bit after generic mapping; for example
            // GenericRead | GenericExecute maps to a superset of these bits and passes.
            if ((rights & 0x000200A9) == 0x000200A9)
            {
                // An InheritOnly rule does not apply to the folder itself, so it only helps the
                // inheritance half.
                requiredAccess |= (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0;
                inheritance |=
                    (rule.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)) ==
                    (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
            }
        }

        // The two halves may come from different allow rules.
        return requiredAccess && inheritance;
    }

    private static uint MapGenericRights(uint rights)
    {
        if ((rights & GenericRead) != 0)
        {
            rights |= FileGenericRead;
        }

        if ((rights & GenericWrite) != 0)
        {
            rights |= FileGenericWrite;
        }

        if ((rights & GenericExecute) != 0)
        {
            rights |= FileGenericExecute;
        }

        if ((rights & GenericAll) != 0)
        {
            rights |= FileAllAccess;
        }

        return rights;
    }

    private static FileSystemAccessRule FolderRule(SecurityIdentifier sid) =>
        new(
            sid,
            FileSystemRights.ReadAndExecute,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow);
}
