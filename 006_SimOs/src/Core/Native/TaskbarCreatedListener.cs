using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SimOs.Core.Native;

/// <summary>
/// Calls back when the shell broadcasts "TaskbarCreated" (Explorer restarted), so the tray icon
/// can be registered again.
/// </summary>
public sealed class TaskbarCreatedListener : IDisposable
{
    private readonly Action _onTaskbarCreated;
    private readonly uint _message;
    private HwndSource? _source;

    private TaskbarCreatedListener(Action onTaskbarCreated, uint message)
    {
        _onTaskbarCreated = onTaskbarCreated;
        _message = message;
    }

    public static TaskbarCreatedListener Create(Action onTaskbarCreated) =>
        new(onTaskbarCreated, RegisterWindowMessage("TaskbarCreated"));

    /// <summary>Hooks the window's message loop; the window must have its handle.</summary>
    public void Attach(Window window)
    {
        _source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        _source?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (_message != 0 && (uint)msg == _message)
        {
            _onTaskbarCreated();
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        _source?.RemoveHook(WndProc);
        _source = null;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterWindowMessage(string lpString);
}
