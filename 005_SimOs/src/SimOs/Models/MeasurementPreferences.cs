/*
 * Holds the chosen display unit for each of four measurement dimensions.
 */
namespace SimOs.Models;
public readonly record struct MeasurementPreferences(MeasurementUnit Temperature, MeasurementUnit Distance, MeasurementUnit Volume, MeasurementUnit Speed);
