namespace SimOs.Models;

/// <summary>
/// A single competitor (another car) as reported by a telemetry source during
/// a session. Consumed by dashboards.
///
/// Record struct has structural value-equality, so consumers can detect change
/// against the previous dataset without manual field-by-field comparison and
/// skip the work when nothing's different. Immutable once created.
/// </summary>
public readonly record struct CompetitorEntry {
    /// <summary>
    /// Telemetry-source-assigned car identifier.
    /// </summary>
    public int CarId { get; init; }

    /// <summary>
    /// True for the player's own car.
    /// </summary>
    public bool IsPlayer { get; init; }

    /// <summary>
    /// True if the driver is online.
    /// </summary>
    public bool IsConnected { get; init; }

    /// <summary>Full driver name.</summary>
    public string? DriverName { get; init; }

    /// <summary>Short abbreviation of the driver name.</summary>
    public string? Initials { get; init; }

    /// <summary>Team name.</summary>
    public string? TeamName { get; init; }

    /// <summary>Number displayed on the car.</summary>
    public string? CarNumber { get; init; }

    /// <summary>Car model name (e.g. "McLaren 720S GT3 EVO").</summary>
    public string? CarModel { get; init; }

    /// <summary>
    /// Class or category name (e.g. "GT3 PRO-AM", "GT4"). Used for multi-class
    /// dashboards so players can see which class each competitor is in.
    /// </summary>
    public string? ClassName { get; init; }

    /// <summary>
    /// Hex color string for the class badge (e.g. "#C0392B").
    /// </summary>
    public string? ClassColor { get; init; }

    /// <summary>Number of entries in the car's class.</summary>
    public int ClassEntryCount { get; init; }

    /// <summary>
    /// Race position.
    /// </summary>
    public int Position { get; init; }

    /// <summary>
    /// Position within the car's class.
    /// </summary>
    public int ClassPosition { get; init; }

    /// <summary>Gap to the overall race leader, in seconds.</summary>
    public float GapToLeader { get; init; }

    /// <summary>Gap to the class leader, in seconds.</summary>
    public float GapToClassLeader { get; init; }

    /// <summary>Gap to the human player's car, in seconds.</summary>
    public float GapToPlayer { get; init; }

    /// <summary>
    /// Signed relative gap to the player, in seconds.
    /// </summary>
    public float RelativeGap { get; init; }

    /// <summary>
    /// Distance from this car to the player.
    /// </summary>
    public float RelativeDistance { get; init; }

    /// <summary>Driver's personal best lap time in seconds.</summary>
    public float BestLapTime { get; init; }

    /// <summary>Last completed lap time in seconds. Drives delta-to-best calcs.</summary>
    public float LastLapTime { get; init; }

    /// <summary>
    /// Current lap counter.
    /// </summary>
    public int CurrentLap { get; init; }

    /// <summary>
    /// Laps the car has fully completed.
    /// </summary>
    public int LapsCompleted { get; init; }

    /// <summary>Current sector within the lap.</summary>
    public int CurrentSector { get; init; }

    /// <summary>Last completed sector 1 time in seconds.</summary>
    public float SectorTime1 { get; init; }

    /// <summary>Last completed sector 2 time in seconds.</summary>
    public float SectorTime2 { get; init; }

    /// <summary>Last completed sector 3 time in seconds.</summary>
    public float SectorTime3 { get; init; }

    /// <summary>Personal-best sector-1 time in seconds.</summary>
    public float BestSectorTime1 { get; init; }

    /// <summary>Personal-best sector-2 time in seconds.</summary>
    public float BestSectorTime2 { get; init; }

    /// <summary>Personal-best sector-3 time in seconds.</summary>
    public float BestSectorTime3 { get; init; }

    /// <summary>Lap progress along the lap.</summary>
    public float LapDistancePercent { get; init; }

    /// <summary>World X coordinate.</summary>
    public float WorldPositionX { get; init; }

    /// <summary>World Y coordinate.</summary>
    public float WorldPositionY { get; init; }

    /// <summary>World Z coordinate.</summary>
    public float WorldPositionZ { get; init; }

    /// <summary>Speed of the car.</summary>
    public float Speed { get; init; }

    /// <summary>Pit state: where the car is right now in the pit funnel.</summary>
    public CompetitorPitState PitState { get; init; }

    /// <summary>Number of pit stops this car has made this session.</summary>
    public int PitStopCount { get; init; }

    /// <summary>
    /// Laps completed since the last pit stop.
    /// </summary>
    public int LapsSincePit { get; init; }

    /// <summary>
    /// True if the car is on its out-lap after exiting the pits.
    /// </summary>
    public bool OnOutLap { get; init; }

    /// <summary>Flag state for this car.</summary>
    public CompetitorFlagState FlagState { get; init; }

    /// <summary>iRacing iRating.</summary>
    public int IRating { get; init; }

    /// <summary>iRacing license string (e.g. "A 4.8").</summary>
    public string? LicenseString { get; init; }

    /// <summary>iRacing license category.</summary>
    public string? LicenseCategory { get; init; }

    /// <summary>Convenience: true if the car is anywhere in the pit lane, including entering or exiting.</summary>
    public bool InPitLane => PitState is CompetitorPitState.InPitLane
        or CompetitorPitState.InPitBox
        or CompetitorPitState.ExitingPits
        or CompetitorPitState.EnteringPits;

    /// <summary>Convenience: true if the car is in the garage or retired.</summary>
    public bool InGarage => PitState is CompetitorPitState.InGarage or CompetitorPitState.Retired;

    /// <summary>Convenience: signed delta vs personal best. Positive = slower than PB, negative = improved.</summary>
    public float DeltaToBest => LastLapTime > 0 && BestLapTime > 0 ? LastLapTime - BestLapTime : 0f;
}
