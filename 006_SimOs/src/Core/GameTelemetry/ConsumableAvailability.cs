/*
 * Pairs a consumable's constraint verdict with whether any usage was seen.
 */
namespace SimOs.Core.GameTelemetry;

internal readonly record struct ConsumableAvailability(
    ConsumableConstraint Constraint,
    bool ReportsUsage);
