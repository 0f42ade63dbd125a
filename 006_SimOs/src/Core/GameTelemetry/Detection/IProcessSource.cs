using System.Collections.Generic;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Supplies the list of currently running processes.
/// </summary>
internal interface IProcessSource
{
    /// <summary>
    /// Callers own and should dispose each returned handle.
    /// </summary>
    IReadOnlyList<IProcessHandle> GetProcesses();
}
