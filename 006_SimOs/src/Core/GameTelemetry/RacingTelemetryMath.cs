using System;
using System.Text;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Pure static helpers shared across racing-sim telemetry providers. No native
/// dependencies — everything here is testable in isolation.
/// </summary>
internal static class RacingTelemetryMath
{
    /// <summary>
    /// With 0.2, a previous gap of 1.0 s and a raw gap of 2.0 s give 1.2 s.
    /// </summary>
    private const double GapSmoothingAlpha = 0.2;

    public static float KelvinToCelsius(double kelvin) => (float)(kelvin - 273.15);
    public static float TireLifeFromWear(double wornFraction) => (float)(1.0 - wornFraction);

    public static float CalculateSlipRatio(double patchVel, double groundVel)
    {
        // Below 0.1 in ground speed the ratio would blow up near standstill, so it reports zero.
        // The clamp keeps lockup and wheelspin within -1 to 1; for example patch 30 and ground 20
        // give 0.5.
        if (Math.Abs(groundVel) < 0.1) return 0f;
        return Math.Clamp((float)((patchVel - groundVel) / Math.Abs(groundVel)), -1f, 1f);
    }

    public static float CalculateSlipAngle(double latPatch, double latGround, double longGround)
    {
        var numerator = latPatch - latGround;
        // Uses the absolute longitudinal speed so reversing does not flip the angle's sign. The
        // result is in degrees; for example a lateral difference equal to the forward speed gives
        // 45.
        if (Math.Abs(longGround) < 0.1) return 0f;
        return (float)(Math.Atan2(numerator, Math.Abs(longGround)) * 180.0 / Math.PI);
    }

    public static TimeSpan SmoothGap(TimeSpan previous, double rawSeconds)
    {
        var raw = TimeSpan.FromSeconds(rawSeconds);
        // A zero previous gap is treated as having no history, so the first sample passes through
        // unsmoothed. An exact real zero gap also resets it.
        if (previous == TimeSpan.Zero) return raw;
        // Single-pole low-pass.
        return TimeSpan.FromSeconds(
            (GapSmoothingAlpha * raw.TotalSeconds) +
            ((1.0 - GapSmoothingAlpha) * previous.TotalSeconds));
    }

    /// <summary>Reads a null-terminated ASCII string from a fixed buffer.</summary>
    public static string GetString(byte[] bytes) => GetString(bytes.AsSpan());

    /// <summary>Reads a null-terminated ASCII string from a fixed buffer span.</summary>
    public static string GetString(ReadOnlySpan<byte> bytes)
    {
        int terminator = bytes.IndexOf((byte)0);
        int length = terminator >= 0 ? terminator : bytes.Length;
        return Encoding.ASCII.GetString(bytes[..length]);
    }

    /// <summary>
    /// Combines a vehicle class with a vehicle name, e.g. ("saleen07", "F1 Car") → "F1 Car saleen07".
    /// Returns the name alone when the class is blank.
    /// </summary>
    public static string ComposeCarId(string vehicleName, string vehicleClass)
    {
        // Anything after the last colon is dropped. For example "Car:2" becomes "Car".
        int colon = vehicleName.LastIndexOf(':');
        string baseName = (colon >= 0 ? vehicleName[..colon] : vehicleName).TrimEnd();
        return !string.IsNullOrWhiteSpace(vehicleClass) ? vehicleClass.Trim() + " " + baseName : baseName;
    }
}
