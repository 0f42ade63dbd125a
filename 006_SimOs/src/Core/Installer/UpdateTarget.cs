namespace SimOs.Core.Installer;

/// <summary>
/// One completion result from the installer update-check pipeline. All fields are immutable after
/// construction so the UI can safely observe <see cref="UpdateCheckService.Snapshot"/> from its
/// dispatcher while the check continues off-thread.
/// </summary>
public sealed record UpdateTarget(
    InstallerComponentFlags Component,
    string ComponentName,
    UpdateTargetStatus Status,
    string? CurrentVersion = null,
    string? AvailableVersion = null,
    string? DeviceId = null,
    string? DeviceName = null,
    bool CheckComplete = true);
