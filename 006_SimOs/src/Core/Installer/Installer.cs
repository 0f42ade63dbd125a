/*
 * Declares installer vocabulary: components as bit flags that combine in one value, plus enums for
 * why an update check ran, its overall status, each target's status and plugin presence.
 */
using System.IO.Compression;
using System.Net.Http;

namespace SimOs.Core.Installer;

/// <summary>
/// Each member is a distinct bit, so sets combine with |. For example, VoCoreDrivers | SimHub is 1
/// + 4 = 5, and HasFlag(SimHub) on that value is true; None (0) is the empty set.
/// </summary>
[Flags]
public enum InstallerComponentFlags
{
    None = 0,
    VoCoreDrivers = 1 << 0,
    Usbd480Drivers = 1 << 1,
    SimHub = 1 << 2,
    LoveCarDataProfiles = 1 << 3,
    FirmwareUpdate = 1 << 4,
    AppUpdate = 1 << 5,
    RFactor2Plugin = 1 << 6,
    AtsrPlugin = 1 << 7,
    AtsrDeviceProfiles = 1 << 8
}

public enum UpdateCheckReason
{
    Initial,
    Periodic,
    Manual,
    PostInstall
}

public enum UpdateCheckStatus
{
    Checking,
    Complete,
    PartialFailure,
    Cancelled
}

public enum UpdateTargetStatus
{
    Available,
    UpToDate,
    PresenceOnly,
    Cached,
    Ineligible,
    Unknown,
    NotInstalled,
    Failed,
    Cancelled
}

public enum AtsrPluginPresence
{
    SimHubNotInstalled,
    NotInstalled,
    Installed,
    SupersededPluginPresent,
    UpdateAvailable
}
