/*
 * Plain data holders that IRacingSessionDataReader fills from the parsed session string: weekend
 * and track details, the session list, the player's car with the driver roster, and the sector
 * split points. Every property is nullable. Inside a section that exists, the reader writes 0, or
 * its own default, for a missing or unreadable number, so a numeric property is null only when its
 * whole section was missing.
 */
namespace SimOs.Core.GameTelemetry.IRacing;

// iRacing session YAML mapping. The session string yields key lines such as
// "WeekendInfo: ... TrackName: daytona" and "Sessions: - SessionNum: 0". This
// model maps the keys SimOS needs - track geometry/media names and the session
// list.

public sealed class IRacingSessionData
{
    public IRacingWeekendInfo? WeekendInfo { get; init; }
    public IRacingSessionInfo? SessionInfo { get; init; }
    public IRacingDriverInfo? DriverInfo { get; init; }
    public IRacingSplitTimeInfo? SplitTimeInfo { get; init; }
}

public sealed class IRacingWeekendInfo
{
    public string? TrackName { get; init; }
    public string? TrackDisplayName { get; init; }
    public string? TrackLength { get; init; }
    /// <summary>
    /// The leading number of the TrackLength text, taken as written with no unit conversion. It is
    /// 0 when the text starts with no digits.
    /// </summary>
    public double? TrackLengthKm { get; init; }
    public string? TrackPitSpeedLimit { get; init; }
    /// <summary>
    /// The reader converts this from mph when the TrackPitSpeedLimit text mentions mph; otherwise
    /// it is the leading number unchanged.
    /// </summary>
    public double? TrackPitSpeedLimitKph { get; init; }
    public string? BuildVersion { get; init; }
    /// <summary>
    /// 0 when WeekendOptions or the value is missing, or when the text has no leading integer.
    /// </summary>
    public int? IncidentLimit { get; init; }
}

public sealed class IRacingSessionInfo
{
    /// <summary>
    /// Null, never an empty array, when the section has no Sessions entries; otherwise entries
    /// follow document order.
    /// </summary>
    public IRacingSessionEntry[]? Sessions { get; init; }
}

public sealed class IRacingSessionEntry
{
    public int? SessionNum { get; init; }
    public string? SessionType { get; init; }
    public string? SessionLaps { get; init; }
    public string? SessionTime { get; init; }
    /// <summary>
    /// The leading number of SessionTime, for example "600.0000 sec" gives 600; no unit conversion
    /// is applied.
    /// </summary>
    public double? SessionTimeSeconds { get; init; }
}

public sealed class IRacingDriverInfo
{
    public int? DriverCarIdx { get; init; }
    public double? DriverCarFuelMaxLtr { get; init; }
    public double? DriverCarMaxFuelPct { get; init; }
    public double? DriverCarFuelKgPerLtr { get; init; }
    public double? DriverCarEstLapTime { get; init; }
    public double? DriverCarRedLine { get; init; }
    public double? DriverCarSLBlinkRpm { get; init; }
    /// <summary>
    /// The reader assigns Drivers through this setter after construction. DriverTires is an empty
    /// array when a present section has no tire list, while Drivers then stays null.
    /// </summary>
    public IRacingTire[]? DriverTires { get; set; }
    public IRacingDriver[]? Drivers { get; set; }
}

public sealed class IRacingTire
{
    public int? TireIndex { get; init; }
    public string? TireCompoundType { get; init; }
}

public sealed class IRacingDriver
{
    public int? CarIdx { get; init; }
    public string? UserName { get; init; }
    public string? CarScreenName { get; init; }
    public string? CarScreenNameShort { get; init; }
    public string? CarPath { get; init; }
    public string? CarClassShortName { get; init; }
    public int? TeamId { get; init; }
    public string? TeamName { get; init; }
    public int? UserId { get; init; }
    public string? CarNumber { get; init; }
    public int? CarClassId { get; init; }
    public string? CarClassColor { get; init; }
    public int? IRating { get; init; }
    public int? LicLevel { get; init; }
    public string? LicString { get; init; }
    /// <summary>
    /// True for any nonzero integer flag, and false when the flag is missing.
    /// </summary>
    public bool? CarIsPaceCar { get; init; }
    public bool? IsSpectator { get; init; }
}

public sealed class IRacingSplitTimeInfo
{
    public IRacingSector[]? Sectors { get; init; }
}

public sealed class IRacingSector
{
    public int? SectorNum { get; init; }
    public double? SectorStartPct { get; init; }
}
