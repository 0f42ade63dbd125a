using Microsoft.Win32;


namespace SimOs.Core.Diagnostics;

/// <summary>
/// Forwards the Win32 power and session broadcasts surfaced as
/// <see cref="SystemEvents"/> into typed <see cref="SystemPowerEvent"/>
/// notifications for suspend/resume and lock/unlock.
/// <see cref="Microsoft.Win32.SystemEvents" /> invokes its handlers on a
/// dedicated system-events thread, not the UI thread, so
/// <see cref="Occurred"/> is raised on that thread.
/// </summary>
public sealed class SystemEventsPowerSource : ISystemPowerEventSource
{
    /// <summary>
    /// Guards Dispose so the static SystemEvents handlers are detached only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// SystemEvents is static and holds these handlers until Dispose runs, so an undisposed
    /// instance stays reachable and keeps raising Occurred.
    /// </summary>
    public SystemEventsPowerSource()
    {
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    public event Action<SystemPowerEvent>? Occurred;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }

    // Only resume and suspend; PowerModeChanged also reports power-status
    // changes (AC/battery, charging) which are not forwarded and would
    // publish far more often.
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case PowerModes.Resume:
                Occurred?.Invoke(SystemPowerEvent.Resume);
                break;
            case PowerModes.Suspend:
                Occurred?.Invoke(SystemPowerEvent.Suspend);
                break;
        }
    }

    /// <summary>
    /// Only lock and unlock are forwarded; logon, logoff, remote and console switches are ignored.
    /// </summary>
    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
                Occurred?.Invoke(SystemPowerEvent.SessionLock);
                break;
            case SessionSwitchReason.SessionUnlock:
                Occurred?.Invoke(SystemPowerEvent.SessionUnlock);
                break;
        }
    }
}
