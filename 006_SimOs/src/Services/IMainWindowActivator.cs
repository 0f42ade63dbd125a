using Wpf.Ui;

namespace SimOs.Services;

/// <summary>
/// Activate the main window on demand from anywhere.
/// </summary>
public interface IMainWindowActivator
{
    /// <summary>
    /// Brings the main window to the front.
    /// </summary>
    void ActivateMainWindow();
}
