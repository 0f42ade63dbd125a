/*
 * Enumerates car motion states and an internal consumable constraint.
 */
namespace SimOs.Core.GameTelemetry;

public enum CarMotion
{
    NoSession,
    Stopped,
    Moving,
    Stale,
}

internal enum ConsumableConstraint
{
    Unknown,
    Constrained,
    Unlimited,
}
