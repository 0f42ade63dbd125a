/*
 * Read-only float view of a level, per-lap usage and remaining laps.
 */
namespace SimOs.Core.GameTelemetry.Consumables;

internal interface IConsumable
{
    float    Level         { get; }
    float    PerLapUsage   { get; }
    float    RemainingLaps { get; }
}
