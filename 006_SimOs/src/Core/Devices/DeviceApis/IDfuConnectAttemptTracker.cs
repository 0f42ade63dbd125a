namespace SimOs.Core.Devices.DeviceApis;

/// <summary>
/// Bookkeeping for the per-connect attempt numbers and USB error strings of the DFU connect loops.
/// </summary>
public interface IDfuConnectAttemptTracker
{
    /// <summary>
    /// Each BeginAttempt opens a new slot that is released by disposing it.
    /// </summary>
    int CurrentAttempt { get; }
    IDfuConnectAttempt BeginAttempt();

    /// <summary>Logs the already-formatted connect error, records it, and returns the updated count.</summary>
    int RecordUsbError(string error);
}
