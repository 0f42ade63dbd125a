namespace SimOs.Core.Installer;

/// <summary>
/// One installer component as offered to the user; ServiceType is the IInstallationStepService
/// that checks and runs it.
/// </summary>
public sealed record InstallationStep(
    InstallerComponentFlags Flag,
    string Title,
    string Description,
    int Order,
    Type ServiceType,
    bool RequiresSimHubClosed = false);

/// <summary>
/// Result of one update check: the targets it saw and the steps that have work to do.
/// </summary>
public sealed record UpdateCheckSnapshot(
    UpdateCheckReason Reason,
    UpdateCheckStatus Status,
    DateTimeOffset CheckedAt,
    IReadOnlyList<UpdateTarget> Targets,
    InstallerComponentFlags AvailableUpdates,
    IReadOnlyList<InstallationStep> Steps);
