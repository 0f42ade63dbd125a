namespace SimOs.Shared.Devices;

/// <summary>Identity tuple required by the v3.5 whole-strip power calibration helpers.</summary>
public readonly record struct PowerCalibrationIdentity(byte LedProfileId, byte LedCount);

/// <summary>
/// v3.5 non-persistent linear model for the fully-lit, unattenuated reference frame.
/// It is deliberately not the generic power sensor: calibrations are volatile and valid
/// only for the exact effective LED profile and count they were derived from.
/// </summary>
public sealed record PowerCalibration
{
    /// <summary>
    /// The constructor stores values as given without any range checks; IsValid is carried from the
    /// source and is not derived from the coefficients.
    /// </summary>
    public PowerCalibration(
        byte version,
        PowerCalibrationIdentity identity,
        bool isValid,
        int baseCurrentMilliamps,
        int redCoefficientMicroamps,
        int greenCoefficientMicroamps,
        int blueCoefficientMicroamps,
        int referenceSupplyMillivolts,
        int accessoryCurrentMilliamps,
        byte groupCount,
        int saturationMilliamps)
    {
        Version = version;
        Identity = identity;
        IsValid = isValid;
        BaseCurrentMilliamps = baseCurrentMilliamps;
        RedCoefficientMicroamps = redCoefficientMicroamps;
        GreenCoefficientMicroamps = greenCoefficientMicroamps;
        BlueCoefficientMicroamps = blueCoefficientMicroamps;
        ReferenceSupplyMillivolts = referenceSupplyMillivolts;
        AccessoryCurrentMilliamps = accessoryCurrentMilliamps;
        GroupCount = groupCount;
        SaturationMilliamps = saturationMilliamps;
    }

    public byte Version { get; }
    public PowerCalibrationIdentity Identity { get; }
    public bool IsValid { get; }
    public int BaseCurrentMilliamps { get; }
    public int RedCoefficientMicroamps { get; }
    public int GreenCoefficientMicroamps { get; }
    public int BlueCoefficientMicroamps { get; }
    public int ReferenceSupplyMillivolts { get; }
    public int AccessoryCurrentMilliamps { get; }
    public byte GroupCount { get; }
    public int SaturationMilliamps { get; }

    /// <summary>
    /// Record-struct equality compares both the profile id and the LED count, so a count change
    /// alone invalidates the calibration.
    /// </summary>
    public bool Matches(PowerCalibrationIdentity identity) => Identity == identity;
}

/// <summary>
/// Typed power result. Missing calibration and false/unknown measurement conditions are
/// deliberately not numeric zero.
/// </summary>
public sealed record PowerEstimateReading
{
    /// <summary>
    /// The field is private so a zero stored for Unknown or Unavailable can only be read through
    /// TryGetMilliamps, which reports that no value exists.
    /// </summary>
    private readonly int _milliamps;

    private PowerEstimateReading(PowerEstimateAvailability availability, int milliamps)
    {
        Availability = availability;
        _milliamps = milliamps;
    }

    /// <summary>
    /// This is a single shared instance; record equality still compares by value, so a freshly
    /// built Unknown equals it.
    /// </summary>
    public static PowerEstimateReading Unknown { get; } = new(PowerEstimateAvailability.Unknown, 0);

    public PowerEstimateAvailability Availability { get; }
    public bool IsAvailable => Availability == PowerEstimateAvailability.Available;

    public static PowerEstimateReading FromMilliamps(int milliamps)
        => new(PowerEstimateAvailability.Available, milliamps);

    /// <summary>
    /// Passing Available here would claim a value without supplying one, so it falls back to
    /// Unknown instead. This keeps Available reachable only through FromMilliamps.
    /// </summary>
    public static PowerEstimateReading Unavailable(PowerEstimateAvailability reason)
        => reason == PowerEstimateAvailability.Available ? Unknown : new(reason, 0);

    /// <summary>
    /// Strict availability accessor. Unknown/Unavailable do not fabricate a value.
    /// </summary>
    public bool TryGetMilliamps(out int milliamps)
    {
        // The out value is zeroed when no value is available, but callers must branch on the
        // return value and never read a zero as a measured current.
        milliamps = IsAvailable ? _milliamps : 0;
        return IsAvailable;
    }
}
