/*
 * Declares a SimHub device profile service with a preview and an apply step that takes optional
 * progress, both returning per-item results. It also declares enums for a device package's state
 * and for the outcome of applying a profile.
 */
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Templates;
using SimOs.Models;
using SimOs.Models.Enums;

namespace SimOs.Core.Installer.Services;

public interface ISimHubDeviceProfileService
{
    Task<IReadOnlyList<SimHubDeviceProfileResult>> PreviewAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SimHubDeviceProfileResult>> ApplyAsync(
        IProgress<ProgressReport>? progress = null,
        CancellationToken cancellationToken = default);
}

public enum SimHubDevicePackageState
{
    NotPackaged,
    SimHubNotInstalled,
    PackageUnreadable,
    Missing,
    Outdated,
    Current,
    Installed,
    NotWritable,
    Failed
}

public enum SimHubDeviceProfileOutcome
{
    Applied,
    Upgraded,
    AlreadyCurrent,
    SkippedNoPayload,
    SkippedNoLedSettings,
    UnmappedWheelType,
    SimHubNotInstalled,
    StoreNotFound,
    NoSimHubInstance,
    Failed
}
