using SimOs.ViewModels;

namespace SimOs.Services.Backup;

/// <summary>The window the restore now lives in, so nothing above the guard can reappear.</summary>
public interface IRestorePickerPrompt
{
    /// <summary>One window at a time; the app does not model restore as a multi-window installer.</summary>
    Task ShowAsync(RestorePickerViewModel picker, CancellationToken cancellationToken);
}
