namespace SimOs.Models.Enums;

/// <summary>
/// What the last firmware update check found for a device.
/// </summary>
public enum FirmwareCheckStatus
{
    Unknown,
    NotChecked,
    UpToDate,
    UpdateAvailable,
    Error
}
