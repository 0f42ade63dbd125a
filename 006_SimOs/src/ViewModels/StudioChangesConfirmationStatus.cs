namespace SimOs.ViewModels;

public enum StudioChangesConfirmationStatus
{
    NoChanges,
    Continue,
    Saved,
    SaveFailed,
    Discarded,
    Cancelled
}
