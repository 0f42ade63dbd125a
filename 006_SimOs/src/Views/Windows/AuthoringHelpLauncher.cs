/*
 * Brings the application's main window forward, restoring it if it is minimized, then opens its
 * help and support view; it does nothing when the main window is not a MainWindow.
 */
using System.Windows;

namespace SimOs.Views.Windows;

internal static class AuthoringHelpLauncher
{
    internal static void OpenHelpAndSupport()
    {
        if (Application.Current?.MainWindow is not MainWindow mainWindow)
        {
            return;
        }

        if (mainWindow.WindowState == WindowState.Minimized)
        {
            // SetCurrentValue leaves any binding on WindowState in place.
            mainWindow.SetCurrentValue(Window.WindowStateProperty, WindowState.Normal);
        }

        mainWindow.Show();
        mainWindow.Activate();
        mainWindow.OpenHelpAndSupport();
    }
}
