/*
 * Plain, mutable containers for parsed session info: the weekend and track, the list of sessions,
 * the drivers and the player's car, and the track's sector splits. Every nested object and array
 * starts out non-null. A fresh IRacingSessionData, as returned when no info could be read, can
 * therefore be walked without null checks.
 */
using System;

namespace SimOs.Core.GameTelemetry.IRacing;

public sealed class IRacingSessionData
{
    public IRacingWeekendInfo WeekendInfo { get; set; } = new();
    public IRacingSessionInfo SessionInfo { get; set; } = new();
    public IRacingDriverInfo DriverInfo { get; set; } = new();
    public IRacingSplitTimeInfo SplitTimeInfo { get; set; } = new();
}

public sealed class IRacingWeekendInfo
{
    /// <summary>Track identifier, e.g. "Brands Hatch Circuit (national gp)".</summary>
    public string? TrackName { get; set; }

    /// <summary>Display name, e.g. "Brands Hatch".</summary>
    public string? TrackDisplayName { get; set; }

    /// <summary>Track length, e.g. "3.01 km". Unit-suffixed text.</summary>
    public string? TrackLength { get; set; }
    /// <summary>
    /// Numeric value kept alongside the unit-suffixed TrackLength text.
    /// </summary>
    public double TrackLengthKm { get; set; }

    /// <summary>Pit speed limit, e.g. "85.00 kph" or "80.00 mph". Unit-suffixed text.</summary>
    public string? TrackPitSpeedLimit { get; set; }
    /// <summary>
    /// Numeric value kept alongside the TrackPitSpeedLimit text, which may be given in mph or kph.
    /// </summary>
    public double TrackPitSpeedLimitKph { get; set; }

    public string? BuildVersion { get; set; }
    public int IncidentLimit { get; set; }
}

public sealed class IRacingSessionEntry
{
    public int SessionNum { get; set; }
    public string? SessionType { get; set; }
    public string? SessionLaps { get; set; }
    public string? SessionTime { get; set; }
    /// <summary>
    /// Numeric form kept next to the SessionTime text, while SessionLaps is held only as text.
    /// </summary>
    public double SessionTimeSeconds { get; set; }
}

public sealed class IRacingSessionInfo
{
    /// <summary>
    /// Empty rather than null when no sessions are known.
    /// </summary>
    public IRacingSessionEntry[] Sessions { get; set; } = Array.Empty<IRacingSessionEntry>();
}

public sealed class IRacingDriver
{
    public int CarIdx { get; set; }
    public string? UserName { get; set; }
    public string? CarScreenName { get; set; }
    public string? CarScreenNameShort { get; set; }
    public string? CarPath { get; set; }
    public string? CarClassShortName { get; set; }
    public int TeamId { get; set; }
    public string? TeamName { get; set; }
    public int UserId { get; set; }
    public string? CarNumber { get; set; }
    public int CarClassId { get; set; }
    public string? CarClassColor { get; set; }
    public int IRating { get; set; }
    public int LicLevel { get; set; }
    public string? LicString { get; set; }
    public bool CarIsPaceCar { get; set; }
    public bool IsSpectator { get; set; }
}

public sealed class IRacingTire
{
    public int TireIndex { get; set; }
    public string? TireCompoundType { get; set; }
}

public sealed class IRacingDriverInfo
{
    public long DriverCarIdx { get; set; }
    public IRacingTire[] DriverTires { get; set; } = Array.Empty<IRacingTire>();
    /// <summary>
    /// Full tank size. With DriverCarMaxFuelPct at its default of 1.0 the whole tank is allowed,
    /// while 0.8 would cap a 100 L tank at 80 L. At the default density of 0.75, 60 L weighs 45 kg.
    /// </summary>
    public double DriverCarFuelMaxLtr { get; set; }

    /// <summary>
    /// The series' tank cap as a fraction of the tank.
    /// </summary>
    public double DriverCarMaxFuelPct { get; set; } = 1.0;

    /// <summary>
    /// Fuel density, kilograms per litre.
    /// </summary>
    public double DriverCarFuelKgPerLtr { get; set; } = 0.75;

    public double DriverCarEstLapTime { get; set; }
    public double DriverCarRedLine { get; set; }
    public double DriverCarSLBlinkRpm { get; set; }
    public IRacingDriver[] Drivers { get; set; } = Array.Empty<IRacingDriver>();
}

public sealed class IRacingSector
{
    public int SectorNum { get; set; }
    /// <summary>
    /// Start of the sector as a lap fraction. The sector timer turns these starts into end
    /// boundaries, with the last sector ending at 1.0.
    /// </summary>
    public double SectorStartPct { get; set; }
}

public sealed class IRacingSplitTimeInfo
{
    /// <summary>
    /// When this is empty, StartFractions returns no starts and the sector timer's Initialize falls
    /// back to thirds.
    /// </summary>
    public IRacingSector[] Sectors { get; set; } = Array.Empty<IRacingSector>();
}
