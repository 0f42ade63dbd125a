/*
 * Names the preview lap data. PreviewLapChannel lists the channels recorded per sample.
 * PreviewLapKeys holds string keys for values that apply to the whole lap. The value of each key
 * constant is the same as its name.
 */
namespace SimOs.Core.Display.Preview;

public enum PreviewLapChannel
{
    /// <summary>
    /// Members take implicit values in declaration order: Speed is 0 and PositionZ is 53, 54
    /// channels in all. Inserting a channel shifts every later value, which matters wherever the
    /// numbers are stored.
    /// </summary>
    Speed,
    Rpm,
    Gear,
    Throttle,
    Brake,
    Clutch,
    Steering,
    LateralG,
    LongitudinalG,
    VerticalG,
    YawRate,
    RollRate,
    PitchRate,
    Roll,
    Pitch,
    LapDistance,
    DeltaToBest,
    FuelUsed,
    WaterTemp,
    OilTemp,
    OilPressure,
    ManifoldPressure,
    Voltage,
    /// <summary>
    /// Per-wheel groups always run FrontLeft, FrontRight, RearLeft, RearRight, so TireTempFrontLeft
    /// is 23 and TireTempRearRight is 26.
    /// </summary>
    TireTempFrontLeft,
    TireTempFrontRight,
    TireTempRearLeft,
    TireTempRearRight,
    TirePressureFrontLeft,
    TirePressureFrontRight,
    TirePressureRearLeft,
    TirePressureRearRight,
    BrakePressureFrontLeft,
    BrakePressureFrontRight,
    BrakePressureRearLeft,
    BrakePressureRearRight,
    SuspensionFrontLeft,
    SuspensionFrontRight,
    SuspensionRearLeft,
    SuspensionRearRight,
    BrakeTempFrontLeft,
    BrakeTempFrontRight,
    BrakeTempRearLeft,
    BrakeTempRearRight,
    SlipAngleFrontLeft,
    SlipAngleFrontRight,
    SlipAngleRearLeft,
    SlipAngleRearRight,
    AbsActive,
    WheelLocked,
    WheelSpinning,
    TractionControlActive,
    /// <summary>
    /// The three position channels, PositionX to PositionZ, are the last members, at 51 to 53.
    /// </summary>
    PositionX,
    PositionY,
    PositionZ,
}

public static class PreviewLapKeys
{
    /// <summary>
    /// The string value is independent of the constant's name: renaming a constant keeps the stored
    /// key unless the literal is edited too.
    /// </summary>
    public const string CarName = "CarName";
    public const string CarNameShort = "CarNameShort";
    public const string CarPath = "CarPath";
    public const string TrackName = "TrackName";
    public const string SimBuild = "SimBuild";
    public const string TireCompound = "TireCompound";
    public const string TrackLengthKm = "TrackLengthKm";
    public const string PitSpeedLimit = "PitSpeedLimit";
    public const string FuelCapacity = "FuelCapacity";
    public const string FuelAtStart = "FuelAtStart";
    public const string ShiftLightBlinkRpm = "ShiftLightBlinkRpm";
    public const string ShiftLightShiftRpm = "ShiftLightShiftRpm";
    public const string IdleRpm = "IdleRpm";
    public const string RedlineRpm = "RedlineRpm";
    public const string GearCount = "GearCount";
    public const string BrakeBias = "BrakeBias";
    public const string AbsLevel = "AbsLevel";
    public const string TractionControlLevel = "TractionControlLevel";
    public const string TractionControlToggle = "TractionControlToggle";
    public const string TrackTemp = "TrackTemp";
    public const string AirTemp = "AirTemp";
    public const string Humidity = "Humidity";
    public const string WindSpeed = "WindSpeed";
    public const string WindDirection = "WindDirection";
    public const string Skies = "Skies";
    public const string TrackWetness = "TrackWetness";
    public const string TimeOfDay = "TimeOfDay";
    public const string BestLapSeconds = "BestLapSeconds";
    /// <summary>
    /// The tire wear keys use the same wheel order as the channel enum: FrontLeft, FrontRight,
    /// RearLeft, RearRight.
    /// </summary>
    public const string TireWearFrontLeft = "TireWearFrontLeft";
    public const string TireWearFrontRight = "TireWearFrontRight";
    public const string TireWearRearLeft = "TireWearRearLeft";
    public const string TireWearRearRight = "TireWearRearRight";
}
