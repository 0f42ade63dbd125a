namespace SimOs.ViewModels;

public enum FirmwareUpdateState
{
    Idle,
    CheckingForUpdates,
    UpdateAvailable,
    Downloading,
    WaitingForDfuDevice,
    Flashing,
    Complete,
    Failed,
    BlockedByHardwareMismatch
}
