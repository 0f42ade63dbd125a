/*
 * Lists measurement dimensions and the units each can be shown in.
 */
namespace SimOs.Models;

public enum MeasurementDimension
{
    Temperature,
    Distance,
    Volume,
    Speed,
    Ratio,
}

public enum MeasurementUnit
{
    Celsius,
    Fahrenheit,
    Kilometres,
    Miles,
    Litres,
    UsGallons,
    KilometresPerHour,
    MilesPerHour,
    Fraction,
    Percent,
    /// <summary>
    /// This spelling aliases KilometresPerHour, so both names give one value.
    /// </summary>
    KilometersPerHour = KilometresPerHour,
}
