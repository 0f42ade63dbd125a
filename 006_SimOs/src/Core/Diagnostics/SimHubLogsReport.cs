using System.Collections.Generic;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// What the SimHub log export did for a diagnostics export.
/// </summary>
/// <param name="Logs">
/// The listed files in <c>SimHub/Logs</c> with whether they went in the bundle.
/// </param>
/// <param name="Unreadable">Names that were selected but could not be copied, so the report names a copy that is not whole.</param>
/// <param name="CopiedWhileRunning">
/// True when SimHub was still running because its close did not complete - the copy then runs against a log file SimHub is still
/// writing.
/// </param>
public sealed record SimHubLogsReport(
    SimHubLogsStatus Status,
    DiagnosticSelection Logs,
    IReadOnlyList<string> Unreadable,
    bool CopiedWhileRunning);
