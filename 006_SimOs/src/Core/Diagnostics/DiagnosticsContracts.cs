/*
 * Groups application diagnostics contracts: reading crash events for a named process since a time,
 * exporting a diagnostic bundle whose Task yields a string, capturing a live device report, and
 * raising power events. Enums cover single-instance startup, safe-mode decisions and power event
 * kinds.
 */
using SimOs.Core.Diagnostics.Models;

namespace SimOs.Core.Diagnostics;

public interface ICrashEventLogReader
{
    IReadOnlyList<CrashEventRecord> ReadSince(DateTimeOffset since, string processName);
}

public interface IDiagnosticBundleExporter
{
    /// <summary>
    /// All three parameters are optional, and usbRoots and progress may be null.
    /// </summary>
    Task<string> ExportDiagnosticBundleAsync(
        IReadOnlyList<UsbTreeNodeViewModel>? usbRoots = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface ILiveDeviceReportCollector
{
    Task<LiveDeviceReport> CaptureAsync(CancellationToken cancellationToken = default);
}

public interface ISystemPowerEventSource : IDisposable
{
    event Action<SystemPowerEvent>? Occurred;
}

public enum SingleInstanceOutcome
{
    Acquired,
    ForwardToRunningInstance,
    HandoffTimedOut,
}

public enum StartupDecision
{
    Normal,
    OfferSafeMode,
    ForcedSafeMode,
    RequestedSafeMode,
}

public enum SystemPowerEvent
{
    Suspend,
    Resume,
    SessionLock,
    SessionUnlock,
}
