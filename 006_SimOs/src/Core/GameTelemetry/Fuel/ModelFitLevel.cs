/*
 * Four fit levels, None through Full, valued 0 to 3 by declaration order.
 */
namespace SimOs.Core.GameTelemetry.Fuel;

public enum ModelFitLevel
{
    None,
    FlatAverage,
    FuelOnly,
    Full
}
