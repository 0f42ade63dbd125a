/*
 * Four immutable positional records group unsigned health counters for acquisition, I2C, LED
 * transport and expander reporting, and compare by value.
 */
namespace SimOs.Shared.Devices;

/// <summary>
/// Every field is a uint, so counts and microsecond values range from 0 to 4294967295 and cannot be
/// negative.
/// </summary>
public sealed record HealthAcquisitionReport(
    uint FramesStarted,
    uint FramesPublished,
    uint DeadlineFinalized,
    uint MissedFrames,
    uint LateSources,
    uint ReusedValues,
    uint RejectedRequests,
    uint WorstStartJitterMicroseconds,
    uint WorstCompletionLatencyMicroseconds);

public sealed record HealthI2cReport(
    uint Accepted,
    uint Completed,
    uint Errors,
    uint Timeouts,
    uint Recoveries,
    uint InputQueueHighWater,
    uint StorageQueueHighWater,
    uint DeadlineMisses,
    uint WorstStartLatencyMicroseconds);

/// <summary>
/// Positional arguments bind to properties in declaration order, so two reports with equal counters
/// are equal.
/// </summary>
public sealed record HealthLedTransportReport(uint Sent, uint Reuse, uint Drop, uint Busy, uint Overrun, uint Error);

public sealed record HealthExpanderReport(
    uint Errors,
    uint Stale,
    uint StaleMicroseconds,
    uint Offline,
    uint RecoveryAttempts,
    uint Recovered);
