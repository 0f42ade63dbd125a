/*
 * Holds the track and car conditions seen on a lap as an immutable value. FromTelemetry copies
 * them from a TelemetryData sample and reduces the four tyre wear readings to their mean.
 */
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Fuel;

public readonly struct LapConditionsSnapshot
{
    public LapConditionsSnapshot(float trackTemp, float airTemp, float humidity, float windSpeed, float rainIntensity, int engineMap, float averageTireWear, float fuelLoad, float timeOfDay)
    {
        TrackTemp = trackTemp;
        AirTemp = airTemp;
        Humidity = humidity;
        WindSpeed = windSpeed;
        RainIntensity = rainIntensity;
        EngineMap = engineMap;
        AverageTireWear = averageTireWear;
        FuelLoad = fuelLoad;
        TimeOfDay = timeOfDay;
    }

    public float TrackTemp { get; }

    public float AirTemp { get; }

    public float Humidity { get; }

    public float WindSpeed { get; }

    public float RainIntensity { get; }

    public int EngineMap { get; }

    public float AverageTireWear { get; }

    public float FuelLoad { get; }

    public float TimeOfDay { get; }

    public static LapConditionsSnapshot FromTelemetry(TelemetryData data)
    {
        // Example: wear readings 0.9, 0.8, 0.7 and 0.6 average to 0.75. The sample's FuelLevel is
        // stored as FuelLoad.
        var averageTireWear = (data.TireWearFrontLeft + data.TireWearFrontRight + data.TireWearRearLeft + data.TireWearRearRight) / 4f;
        return new LapConditionsSnapshot(
            data.TrackTemp,
            data.AirTemp,
            data.Humidity,
            data.WindSpeed,
            data.RainIntensity,
            data.EngineMap,
            averageTireWear,
            data.FuelLevel,
            data.TimeOfDay);
    }

    /// <summary>
    /// Each access builds a new snapshot with every value zero except AverageTireWear, which is 1.
    /// </summary>
    public static LapConditionsSnapshot Default => new(0f, 0f, 0f, 0f, 0f, 0, 1f, 0f, 0f);
}
