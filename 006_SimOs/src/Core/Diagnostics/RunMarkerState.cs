using System;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// What the running-instance marker says about how the process that owns it has been doing.
/// </summary>
/// <param name="StartedAt">When the marker was first written, normally at launch.</param>
/// <param name="LastHeartbeat">The last time the owning process confirmed it was alive.</param>
/// <param name="ProcessId">
/// The owning process, which lets a survivor that needs to wait for that exact process to exit do so. Zero when there is no owner to
/// wait for.
/// </param>
public sealed record RunMarkerState(DateTimeOffset StartedAt, DateTimeOffset LastHeartbeat, int ProcessId);
