/*
 * Brings the application's main window to the front from any thread. ActivateMainWindow marshals
 * onto the UI dispatcher, shows and un-minimizes the window, then activates it and asks Windows to
 * make it the foreground window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace SimOs.Services;

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IMainWindowActivator))]
public sealed class MainWindowActivator : IMainWindowActivator
{
    public void ActivateMainWindow()
    {
        Application? application = Application.Current;
        if (application is null)
        {
            return;
        }

        // Invoke blocks the caller until the window work has run on the UI thread.
        application.Dispatcher.Invoke(() =>
        {
            Window? window = application.MainWindow;
            if (window is null)
            {
                return;
            }

            Restore(window);
            Foreground(window);
        });
    }

    public static void Restore(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState is WindowState.Minimized)
        {
            // SetCurrentValue changes the state without replacing a binding or style set on
            // WindowState.
            window.SetCurrentValue(Window.WindowStateProperty, WindowState.Normal);
        }
    }

    public static void Foreground(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.Activate();
        nint handle = new WindowInteropHelper(window).Handle;
        // The handle stays zero until the native window exists, and then only the WPF activation
        // is done.
        if (handle != IntPtr.Zero)
        {
            _ = PInvoke.SetForegroundWindow((HWND)handle);
        }
    }
}
