/*
 * Holds one immutable snapshot of a competitor car at a session time, covering lap progress,
 * timing, sectors, pit and flag state, identity, world position and license. As a readonly record
 * struct it compares by value and is filled through init-only properties in an object initializer.
 */
namespace SimOs.Core.GameTelemetry.Fuel;

public readonly record struct CompetitorSample
{
    /// <summary>
    /// Declaring this constructor makes `new CompetitorSample()` run the IsConnected initializer
    /// and start at true, while `default(CompetitorSample)` skips it and leaves IsConnected false.
    /// </summary>
    public CompetitorSample() { }

    public int CarId { get; init; }
    public int Position { get; init; }
    public int CurrentLap { get; init; }
    public int LapsCompleted { get; init; }
    public float LapDistancePercent { get; init; }

    // Timing data
    public float LastLapTime { get; init; }
    public float BestLapTime { get; init; }
    public float SessionTime { get; init; }      // Timestamp of this sample

    // Additional timing data
    public float? GapToLeader { get; init; }
    /// <summary>
    /// These nullable values let a missing reading stay null rather than read as a real zero.
    /// </summary>
    public int? ClassPosition { get; init; }
    public int? PitStopCount { get; init; }
    public float? Speed { get; init; }

    // Sector data
    public float? SectorTime1 { get; init; }
    public float? SectorTime2 { get; init; }
    public float? SectorTime3 { get; init; }
    public float? BestSectorTime1 { get; init; }
    public float? BestSectorTime2 { get; init; }
    public float? BestSectorTime3 { get; init; }
    public int CurrentSector { get; init; }

    // Pit/Driver status
    public Models.CompetitorPitState PitState { get; init; }

    // Flag/Penalty status
    public Models.CompetitorFlagState FlagState { get; init; }

    // Connection status
    public bool IsConnected { get; init; } = true;

    // Session metadata
    public string? DriverName { get; init; }
    public string? TeamName { get; init; }
    public string? CarNumber { get; init; }
    public string? CarModel { get; init; }
    public string? ClassName { get; init; }
    public string? ClassColor { get; init; }

    // World positions (X/Y/Z)
    public float WorldPositionX { get; init; }
    public float WorldPositionY { get; init; }
    public float WorldPositionZ { get; init; }

    // License rating
    public int IRating { get; init; }
    public string? LicenseString { get; init; }
    public string? LicenseCategory { get; init; }
}
