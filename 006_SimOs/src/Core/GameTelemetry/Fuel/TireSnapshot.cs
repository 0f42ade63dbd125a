namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Tire wear snapshot at a point in time.
/// Wear values range from 0 (fresh) to 1 (worn out).
/// </summary>
public readonly struct TireSnapshot
{
    public TireSnapshot(float frontLeft, float frontRight, float rearLeft, float rearRight)
    {
        FrontLeft = frontLeft;
        FrontRight = frontRight;
        RearLeft = rearLeft;
        RearRight = rearRight;
    }

    public float FrontLeft { get; }
    public float FrontRight { get; }
    public float RearLeft { get; }
    public float RearRight { get; }

    /// <summary>
    /// Average wear across all four tires.
    /// </summary>
    public float Average => (FrontLeft + FrontRight + RearLeft + RearRight) / 4f;

    /// <summary>
    /// Check if this snapshot represents default/empty state (not yet populated).
    /// </summary>
    public bool IsEmpty => FrontLeft == 0 && FrontRight == 0 && RearLeft == 0 && RearRight == 0;

    /// <summary>
    /// Calculate the difference between two snapshots.
    /// </summary>
    public TireSnapshot Delta(TireSnapshot other) => new(
        FrontLeft - other.FrontLeft,
        FrontRight - other.FrontRight,
        RearLeft - other.RearLeft,
        RearRight - other.RearRight
    );

    /// <summary>
    /// Field-for-field copy; no range check against the 0–1 wear scale.
    /// </summary>
    public static TireSnapshot FromTelemetry(SimOs.Models.TelemetryData data) => new(
        data.TireWearFrontLeft,
        data.TireWearFrontRight,
        data.TireWearRearLeft,
        data.TireWearRearRight
    );
}
