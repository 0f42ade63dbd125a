/*
 * Remembers why the application is exiting and turns it into a log line with the exit code and
 * time since start. Only the first recorded reason is kept, and one lock guards reason and detail
 * so any thread can record or describe.
 */
using System;
using System.Globalization;
using System.Threading;

namespace SimOs.Core.Diagnostics;

[ServiceRegistration(Lifetime.Singleton)]
public sealed class ExitReasonRecorder
{
    private readonly Lock _gate = new();
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Taken once in the constructor; Uptime measures from here with the same time provider.
    /// </summary>
    private readonly DateTimeOffset _startedAt;
    private ExitReason? _reason;
    private string? _detail;

    public ExitReasonRecorder(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _startedAt = _timeProvider.GetUtcNow();
    }

    public ExitReason? Reason
    {
        get { lock (_gate) return _reason; }
    }

    public string? Detail
    {
        get { lock (_gate) return _detail; }
    }

    public TimeSpan Uptime => _timeProvider.GetUtcNow() - _startedAt;

    /// <summary>
    /// First call wins: once a reason is set, later calls and their detail are ignored.
    /// </summary>
    public void Record(ExitReason reason, string? detail = null)
    {
        lock (_gate)
        {
            if (_reason.HasValue)
                return;

            _reason = reason;
            _detail = detail;
        }
    }

    public string Describe(int exitCode)
    {
        ExitReason? reason;
        string? detail;
        // Both fields are read under one lock so reason and detail come from the same Record call.
        lock (_gate)
        {
            reason = _reason;
            detail = _detail;
        }

        var uptime = FormatUptime(Uptime);
        var code = string.Create(CultureInfo.InvariantCulture, $"(exit code {exitCode}, up {uptime})");
        // With no recorded reason, the current stack trace is appended to show what led to the
        // exit.
        if (reason is null)
            return $"Application exit: unknown caller {code}{Environment.NewLine}{Environment.StackTrace}";

        var action = Describe(reason.Value);
        if (!string.IsNullOrWhiteSpace(detail))
            action = $"{action} ({detail})";

        return $"Application exit: {action} {code}";
    }

    /// <summary>
    /// Any value not matched above maps to "startup failed".
    /// </summary>
    private static string Describe(ExitReason reason) => reason switch
    {
        ExitReason.UserWindowClose => "the user closed the main window",
        ExitReason.TrayExit => "the user chose Exit in the tray menu",
        ExitReason.WalledGardenClose => "the setup overlay's Close button",
        ExitReason.ExpoWindowClose => "the user chose Exit in the Expo control window",
        ExitReason.Restart => "the application is restarting itself",
        ExitReason.ElevatedRelaunch => "the application is relaunching with administrator rights",
        ExitReason.AppUpdate => "the application update installer was started",
        ExitReason.SessionEnd => "Windows ended the session",
        ExitReason.HostStopping => "the host stopped",
        ExitReason.UnhandledException => "an unhandled exception",
        _ => "startup failed",
    };

    private static string FormatUptime(TimeSpan uptime)
    {
        // A negative span, possible if the time provider goes backwards, is clamped to zero.
        // Example: 1 day 2 h 3 min 4 s gives 1.02:03:04; 2 h 3 min 4 s gives 02:03:04.
        if (uptime < TimeSpan.Zero)
            uptime = TimeSpan.Zero;

        return uptime.Days > 0
            ? uptime.ToString(@"d\.hh\:mm\:ss", CultureInfo.InvariantCulture)
            : uptime.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
    }
}
