/*
 * Runs a task operation in a dialog that starts either in front or in the background, and shows
 * info bars. Its component-update overloads have the same signatures as IComponentUpdateService.
 */
using SimOs.Core;
using SimOs.Core.Installer;
using SimOs.Core.TaskDialog;

namespace SimOs.Services;

/// <summary>
/// Whether a task's dialog is shown in front or runs in the background.
/// </summary>
public enum TaskDisplayMode
{
    Foreground,
    Background,
}

public interface ITaskDialogService
{
    /// <summary>
    /// The initialMode is only where the run starts; ExpandToForeground can bring a background run
    /// forward later.
    /// </summary>
    Task<bool> RunAsync(TaskOperation operation, TaskDisplayMode initialMode = TaskDisplayMode.Foreground, CancellationToken ct = default);
    Task<bool> RunBlockingAsync(InstallerComponentFlags components, bool forceAll = false, bool allowBackground = true, bool showSelection = false, string? selectionMessage = null, string? title = null, string? successTitle = null, string? successMessage = null, CancellationToken ct = default);
    Task RunBackgroundAsync(InstallerComponentFlags components, bool forceAll = false, CancellationToken ct = default);
    bool IsRunning { get; }
    /// <summary>
    /// The isClosable flag defaults to true in both overloads, so the bar can be dismissed unless a
    /// caller says otherwise.
    /// </summary>
    void ShowInfoBar(string title, string message, Wpf.Ui.Controls.InfoBarSeverity severity, bool isClosable = true);
    /// <summary>
    /// This overload adds an action button that runs the given ICommand.
    /// </summary>
    void ShowInfoBar(string title, string message, Wpf.Ui.Controls.InfoBarSeverity severity, string actionText, System.Windows.Input.ICommand actionCommand, bool isClosable = true);
    void CancelBackground();
    void ExpandToForeground();
}
