using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Models.Interfaces;

/// <summary>
/// Snackbar service that allows calling from any thread by dispatching to the
/// STA dispatcher when required.
/// </summary>
public interface IThreadContextAwareSnackbarService : ISnackbarService
{
    /// <summary>
    /// Initializes the service on the UI thread.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Shows a snackbar with an action button that invokes <paramref name="action"/> when clicked.
    /// </summary>
    void ShowWithAction(string title, string message, ControlAppearance appearance, string actionLabel, Action action, TimeSpan timeout);
}
