namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Checks whether iRacing.exe has a running process on the machine.
/// The owning service is expected to call <see cref="IsRunning"/> on its own tick interval.
/// </summary>
public interface IIRacingProcessDetector
{
    /// <summary>Returns true if any iRacing.exe process is currently alive.</summary>
    bool IsRunning();
}
