// Stand-in for WPF-UI's Wpf.Ui.Tray: the notification-area icon, through the Windows shell.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Wpf.Ui.Tray.Controls;

/// <summary>An icon in the notification area: a left click brings the window forward, a right click
/// opens <see cref="Menu"/>. It is added when loaded or on <see cref="Register"/>.</summary>
public class NotifyIcon : FrameworkElement, IDisposable
{
    public static readonly DependencyProperty TooltipTextProperty = DependencyProperty.Register(
        nameof(TooltipText), typeof(string), typeof(NotifyIcon), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty FocusOnLeftClickProperty = DependencyProperty.Register(
        nameof(FocusOnLeftClick), typeof(bool), typeof(NotifyIcon), new PropertyMetadata(true));

    public static readonly DependencyProperty MenuOnRightClickProperty = DependencyProperty.Register(
        nameof(MenuOnRightClick), typeof(bool), typeof(NotifyIcon), new PropertyMetadata(true));

    public static readonly DependencyProperty MenuProperty = DependencyProperty.Register(
        nameof(Menu), typeof(ContextMenu), typeof(NotifyIcon), new PropertyMetadata(null));

    private const int CallbackMessage = 0x0400 + 0x4E;
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonUp = 0x0205;
    private static int _nextId;

    private readonly int _id = Interlocked.Increment(ref _nextId);
    private HwndSource? _messageWindow;

    public NotifyIcon()
    {
        Visibility = Visibility.Collapsed;
        Loaded += (_, _) => Register();
    }

    public string TooltipText
    {
        get => (string)GetValue(TooltipTextProperty);
        set => SetValue(TooltipTextProperty, value);
    }

    public bool FocusOnLeftClick
    {
        get => (bool)GetValue(FocusOnLeftClickProperty);
        set => SetValue(FocusOnLeftClickProperty, value);
    }

    public bool MenuOnRightClick
    {
        get => (bool)GetValue(MenuOnRightClickProperty);
        set => SetValue(MenuOnRightClickProperty, value);
    }

    public ContextMenu? Menu
    {
        get => (ContextMenu?)GetValue(MenuProperty);
        set => SetValue(MenuProperty, value);
    }

    public bool IsRegistered { get; private set; }

    /// <summary>Adds the icon to the notification area; again after the shell restarted.</summary>
    public void Register()
    {
        if (_messageWindow is null)
        {
            _messageWindow = new HwndSource(new HwndSourceParameters("NotifyIcon") { WindowStyle = 0, Width = 0, Height = 0 });
            _messageWindow.AddHook(WndProc);
        }

        var data = CreateData();
        data.uFlags = NifMessage | NifIcon | NifTip;
        data.uCallbackMessage = CallbackMessage;
        data.hIcon = LoadIcon(IntPtr.Zero, new IntPtr(32512));
        data.szTip = TooltipText ?? string.Empty;
        if (IsRegistered)
            Shell_NotifyIcon(NimDelete, ref data);
        IsRegistered = Shell_NotifyIcon(NimAdd, ref data);
    }

    public void Dispose()
    {
        if (IsRegistered)
        {
            var data = CreateData();
            Shell_NotifyIcon(NimDelete, ref data);
            IsRegistered = false;
        }

        _messageWindow?.Dispose();
        _messageWindow = null;
        GC.SuppressFinalize(this);
    }

    private NotifyIconData CreateData() => new()
    {
        cbSize = Marshal.SizeOf<NotifyIconData>(),
        hWnd = _messageWindow?.Handle ?? IntPtr.Zero,
        uID = _id,
        szTip = string.Empty,
        szInfo = string.Empty,
        szInfoTitle = string.Empty,
    };

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != CallbackMessage)
            return IntPtr.Zero;

        switch ((int)lParam & 0xFFFF)
        {
            case WmLButtonUp when FocusOnLeftClick && Window.GetWindow(this) is { } window:
                window.Show();
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
                break;
            case WmRButtonUp when MenuOnRightClick && Menu is { } menu:
                SetForegroundWindow(hwnd);
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                menu.IsOpen = true;
                break;
        }

        handled = true;
        return IntPtr.Zero;
    }

    private const int NimAdd = 0;
    private const int NimDelete = 2;
    private const int NifMessage = 1;
    private const int NifIcon = 2;
    private const int NifTip = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr iconName);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
