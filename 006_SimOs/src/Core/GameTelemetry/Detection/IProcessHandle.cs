namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// A running OS process as seen by the process detectors.
/// </summary>
internal interface IProcessHandle : IDisposable
{
    /// <summary>
    /// Disposable because it wraps an OS process handle.
    /// </summary>
    string ProcessName { get; }

    bool HasExited { get; }
}
