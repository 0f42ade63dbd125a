/*
 * Holds fixed-shape health data. HealthReportFrame carries version, fragment position, sequence
 * and sample time, and HealthTaskReport carries per-task lists plus counters and flags.
 */
using System.Collections.Generic;

namespace SimOs.Shared.Devices;

public sealed record HealthReportFrame(
    byte Version,
    byte FragmentIndex,
    byte FragmentCount,
    ushort Sequence,
    uint SampledAtMilliseconds);

public sealed record HealthTaskReport(
    IReadOnlyList<uint> HeartbeatMaxIntervalsMicroseconds,
    IReadOnlyList<ushort> StackWordsFree,
    uint LedMissedSlots,
    byte FailedBoots,
    bool WatchdogDegraded,
    bool SettingsMigrationPending);
