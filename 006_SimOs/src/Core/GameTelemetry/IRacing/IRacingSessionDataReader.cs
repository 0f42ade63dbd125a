/*
 * Turns raw session bytes into an IRacingSessionData by decoding them as Windows-1252, parsing the
 * text into an IRacingSessionNode tree, and passing each top-level section to its own Map helper.
 * Every helper accepts a null node and returns an empty object instead, so Map always returns four
 * non-null sections. Values come through the node's String, Int32 and Double accessors, which drop
 * trailing units and fall back to null or a default number.
 */
using System.Text;

namespace SimOs.Core.GameTelemetry.IRacing;

// Decodes the iRacing session YAML and maps it onto IRacingSessionData.
public static class IRacingSessionDataReader
{
    // iRacing encodes the session YAML in Windows-1252.
    private static readonly Encoding SessionStringEncoding =
        CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    /// <summary>
    /// Decodes the whole span at once, so bytes above 0x7F become Windows-1252 characters rather
    /// than UTF-8 sequences.
    /// </summary>
    public static IRacingSessionData Read(ReadOnlySpan<byte> sessionBytes) =>
        Read(SessionStringEncoding.GetString(sessionBytes));

    public static IRacingSessionData Read(string sessionString) =>
        Map(IRacingSessionStringParser.Parse(sessionString));

    /// <summary>
    /// Sections are looked up by exact, case-sensitive top-level key. A missing key gives the
    /// helper a null node, which yields an empty section object.
    /// </summary>
    public static IRacingSessionData Map(IRacingSessionNode root)
    {
        return new IRacingSessionData
        {
            WeekendInfo = MapWeekendInfo(root.Child("WeekendInfo")),
            SessionInfo = MapSessionInfo(root.Child("SessionInfo")),
            DriverInfo = MapDriverInfo(root.Child("DriverInfo")),
            SplitTimeInfo = MapSplitTimeInfo(root.Child("SplitTimeInfo")),
        };
    }

    private static IRacingWeekendInfo MapWeekendInfo(IRacingSessionNode? node)
    {
        if (node is null)
        {
            return new IRacingWeekendInfo();
        }

        // The pit limit's leading number is multiplied by 1.609344 when its text contains "mph" in
        // any case, otherwise by 1. For example, "55.00 mph" gives about 88.51, while "80.00 kph"
        // stays 80. IncidentLimit falls to 0 through ?? only when WeekendOptions is missing,
        // because Int32 itself already returns 0 for a missing or non-integer value.
        return new IRacingWeekendInfo
        {
            TrackName = node.String("TrackName"),
            TrackDisplayName = node.String("TrackDisplayName"),
            TrackLength = node.String("TrackLength"),
            TrackLengthKm = node.Double("TrackLength"),
            TrackPitSpeedLimit = node.String("TrackPitSpeedLimit"),
            TrackPitSpeedLimitKph = node.Double("TrackPitSpeedLimit")
                * (node.String("TrackPitSpeedLimit")?.Contains("mph", StringComparison.OrdinalIgnoreCase) == true ? 1.609344 : 1.0),
            BuildVersion = node.String("BuildVersion"),
            IncidentLimit = node.Child("WeekendOptions")?.Int32("IncidentLimit") ?? 0,
        };
    }

    private static IRacingSessionInfo MapSessionInfo(IRacingSessionNode? node)
    {
        // Entries live in the Items of a sequence node. A Sessions key holding a plain value has
        // no Items and is treated like a missing list.
        IRacingSessionNode? sessions = node?.Child("Sessions");
        if (sessions is null || sessions.Items.Count == 0)
        {
            return new IRacingSessionInfo();
        }

        var entries = new List<IRacingSessionEntry>(sessions.Items.Count);
        foreach (IRacingSessionNode item in sessions.Items)
        {
            // SessionTime is kept both as raw text and as its leading number, and SessionLaps
            // stays text only. A missing SessionNum becomes 0, which cannot be told apart from
            // session 0.
            entries.Add(new IRacingSessionEntry
            {
                SessionNum = item.Int32("SessionNum"),
                SessionType = item.String("SessionType"),
                SessionLaps = item.String("SessionLaps"),
                SessionTime = item.String("SessionTime"),
                SessionTimeSeconds = item.Double("SessionTime"),
            });
        }

        return new IRacingSessionInfo { Sessions = entries.ToArray() };
    }

    private static IRacingDriverInfo MapDriverInfo(IRacingSessionNode? node)
    {
        if (node is null)
        {
            return new IRacingDriverInfo();
        }

        // DriverCarMaxFuelPct defaults to 1.0 and DriverCarFuelKgPerLtr to 0.75 when missing or
        // non-numeric, and the other numbers default to 0. The blink key is read with uppercase
        // "RPM" because lookups are case-sensitive.
        var info = new IRacingDriverInfo
        {
            DriverCarIdx = node.Int32("DriverCarIdx"),
            DriverCarFuelMaxLtr = node.Double("DriverCarFuelMaxLtr"),
            DriverCarMaxFuelPct = node.Double("DriverCarMaxFuelPct", 1.0),
            DriverCarFuelKgPerLtr = node.Double("DriverCarFuelKgPerLtr", 0.75),
            DriverCarEstLapTime = node.Double("DriverCarEstLapTime"),
            DriverCarRedLine = node.Double("DriverCarRedLine"),
            DriverCarSLBlinkRpm = node.Double("DriverCarSLBlinkRPM"),
            DriverTires = MapDriverTires(node.Child("DriverTires")),
        };

        // The roster is built after the initializer. With no Drivers list, Drivers stays null
        // while DriverTires is already set.
        IRacingSessionNode? drivers = node.Child("Drivers");
        if (drivers is null || drivers.Items.Count == 0)
        {
            return info;
        }

        var roster = new List<IRacingDriver>(drivers.Items.Count);
        foreach (IRacingSessionNode item in drivers.Items)
        {
            // The ID keys are read with uppercase "ID". CarIsPaceCar and IsSpectator are integer
            // flags: any nonzero value is true, and a missing key gives false.
            roster.Add(new IRacingDriver
            {
                CarIdx = item.Int32("CarIdx"),
                UserName = item.String("UserName"),
                CarScreenName = item.String("CarScreenName"),
                CarScreenNameShort = item.String("CarScreenNameShort"),
                CarPath = item.String("CarPath"),
                CarClassShortName = item.String("CarClassShortName"),
                TeamId = item.Int32("TeamID"),
                TeamName = item.String("TeamName"),
                UserId = item.Int32("UserID"),
                CarNumber = item.String("CarNumber"),
                CarClassId = item.Int32("CarClassID"),
                CarClassColor = item.String("CarClassColor"),
                IRating = item.Int32("IRating"),
                LicLevel = item.Int32("LicLevel"),
                LicString = item.String("LicString"),
                CarIsPaceCar = item.Int32("CarIsPaceCar") != 0,
                IsSpectator = item.Int32("IsSpectator") != 0,
            });
        }

        info.Drivers = roster.ToArray();
        return info;
    }

    /// <summary>
    /// Returns an empty array rather than null, unlike the session and sector helpers.
    /// </summary>
    private static IRacingTire[] MapDriverTires(IRacingSessionNode? node)
    {
        if (node is null || node.Items.Count == 0)
        {
            return [];
        }

        var tires = new List<IRacingTire>(node.Items.Count);
        foreach (IRacingSessionNode item in node.Items)
        {
            tires.Add(new IRacingTire
            {
                TireIndex = item.Int32("TireIndex"),
                TireCompoundType = item.String("TireCompoundType"),
            });
        }

        return tires.ToArray();
    }

    private static IRacingSplitTimeInfo MapSplitTimeInfo(IRacingSessionNode? node)
    {
        // Sectors keep document order, and SectorStartPct is the leading number of each entry's
        // text.
        IRacingSessionNode? sectors = node?.Child("Sectors");
        if (sectors is null || sectors.Items.Count == 0)
        {
            return new IRacingSplitTimeInfo();
        }

        var mapped = new List<IRacingSector>(sectors.Items.Count);
        foreach (IRacingSessionNode item in sectors.Items)
        {
            mapped.Add(new IRacingSector
            {
                SectorNum = item.Int32("SectorNum"),
                SectorStartPct = item.Double("SectorStartPct"),
            });
        }

        return new IRacingSplitTimeInfo { Sectors = mapped.ToArray() };
    }
}
