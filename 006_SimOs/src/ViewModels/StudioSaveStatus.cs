namespace SimOs.ViewModels;

public enum StudioSaveStatus
{
    Saved,
    NeedsOverwriteConfirmation,
    Failed
}
