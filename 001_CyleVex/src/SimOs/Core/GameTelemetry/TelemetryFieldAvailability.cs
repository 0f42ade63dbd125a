/*
 * Decides whether a telemetry binding or field name is actually written by a given sim, using
 * per-sim sets of unwritten field names, with fields not listed for a sim counting as provided.
 * Bindings are first reduced to a field name: a leading "Telemetry." is stripped, and other dotted
 * bindings count as always provided. Names under "Competitors." are judged only by their last path
 * segment against a separate per-sim competitor set. The frame-based overload adds checks for a
 * missing frame, a null frame and a frame whose competitors are unavailable, then falls through to
 * the same sim lookup. All lookups are ordinal, so sim ids and field names are case-sensitive.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry
{
    /// <summary>
    /// Resolves which fields the active source actually writes, so a widget bound to a
    /// never-written field renders an idle state instead of a misleading value.
    /// </summary>
    public static class TelemetryFieldAvailability
    {
        private const string TelemetryNamespace = "Telemetry.";
        private const string CompetitorNamespace = "Competitors.";

        /// <summary>
        /// Full list of competitor leaf names; it is read only by CompetitorFieldsOtherThan to
        /// build the "everything except" sets below. Static fields initialize in text order, so
        /// this array must stay above the sets that call CompetitorFieldsOtherThan, or type
        /// initialization fails with a null array.
        /// </summary>
        private static readonly string[] AllCompetitorFields =
        [
            "CarId", "IsPlayer", "IsConnected", "DriverName", "Initials", "TeamName", "CarNumber", "CarModel", "ClassName", "ClassColor", "ClassEntryCount",
            "Position", "ClassPosition", "GapToLeader", "GapToClassLeader", "GapToPlayer", "RelativeGap", "RelativeDistance",
            "BestLapTime", "LastLapTime", "DeltaToBest", "CurrentLap", "LapsCompleted", "CurrentSector", "SectorTime1", "SectorTime2", "SectorTime3",
            "BestSectorTime1", "BestSectorTime2", "BestSectorTime3", "LapDistancePercent",
            "WorldPositionX", "WorldPositionY", "WorldPositionZ", "Speed",
            "PitState", "InPitLane", "InGarage", "PitStopCount", "LapsSincePit", "OnOutLap",
            "FlagState", "IRating", "LicenseString", "LicenseCategory",
            "Count", "ClassCount", "IsMultiClass", "PlayerPosition", "PlayerClassPosition", "PlayerClassEntryCount",
            "CarsAhead", "CarsBehind", "CarsAheadInClass", "CarsBehindInClass", "BestLapHolderName", "ClassBestLapHolderName", "ClassBestLapTime"
        ];

        private static readonly FrozenSet<string> IRacingCompetitorUnavailable = new[]
        {
            "WorldPositionX", "WorldPositionY", "WorldPositionZ", "InGarage", "PitStopCount", "LicenseCategory"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> RFactor2CompetitorUnavailable = new[]
        {
            "TeamName", "CarNumber", "ClassColor", "IsConnected", "IRating", "LicenseString", "LicenseCategory"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> Ams2CompetitorUnavailable = new[]
        {
            "TeamName", "CarNumber", "ClassColor", "IRating", "LicenseString", "LicenseCategory"
        }.ToFrozenSet(StringComparer.Ordinal);

        /// <summary>
        /// Inverted form: only the eight names passed here are provided, and every other name in
        /// AllCompetitorFields becomes unavailable.
        /// </summary>
        private static readonly FrozenSet<string> Ac1CompetitorUnavailable = CompetitorFieldsOtherThan(
            "CarId", "IsPlayer", "WorldPositionX", "WorldPositionY", "WorldPositionZ", "RelativeGap", "RelativeDistance", "Count");

        private static readonly FrozenSet<string> AcEvoCompetitorUnavailable = CompetitorFieldsOtherThan(
            "CarId", "IsPlayer", "WorldPositionX", "WorldPositionY", "WorldPositionZ", "RelativeGap", "RelativeDistance", "Count");

        private static readonly FrozenSet<string> AccCompetitorUnavailable = new[]
        {
            "IsConnected", "CarModel", "ClassName", "ClassColor", "ClassEntryCount", "ClassPosition", "GapToClassLeader", "CurrentSector",
            "BestSectorTime1", "BestSectorTime2", "BestSectorTime3", "WorldPositionX", "WorldPositionY", "WorldPositionZ", "InGarage",
            "FlagState", "IRating", "LicenseString", "LicenseCategory", "ClassCount", "IsMultiClass", "PlayerClassPosition",
            "PlayerClassEntryCount", "CarsAheadInClass", "CarsBehindInClass", "ClassBestLapHolderName", "ClassBestLapTime"
        }.ToFrozenSet(StringComparer.Ordinal);

        /// <summary>
        /// Sims listed here report every competitor field as unwritten, whatever the leaf name, so
        /// "acrally" needs no entry in CompetitorUnavailableBySim.
        /// </summary>
        private static readonly FrozenSet<string> SimsWithoutCompetitorSurface = new[]
        {
            "acrally"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> IRacingUnavailable = new[]
        {
            "AbsEnabled", "TractionControlEnabled", "Penalties"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> AccFamilyUnavailable = new[]
        {
            "GapAhead", "GapBehind", "TractionControlLevel2", "TractionControlLevel3", "SessionTimeRemaining",
            "SpotterCarLeft", "SpotterCarRight", "CarLeftRight", "FlagDebris", "FlagDisqualification",
            "IncidentCount", "IncidentLimit", "Penalties"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> AcRallyUnavailable = new[]
        {
            "AbsActive", "TractionControlActive", "GapAhead", "GapBehind", "TractionControlLevel2",
            "TractionControlLevel3", "SessionTimeRemaining", "SpotterCarLeft", "SpotterCarRight",
            "CarLeftRight", "FlagDebris", "FlagDisqualification", "IncidentCount", "IncidentLimit", "Penalties"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> Ac1Unavailable = new[]
        {
            "AbsActive", "TractionControlActive", "GapAhead", "GapBehind", "TractionControlLevel2", "TractionControlLevel3",
            "SessionTimeRemaining", "SpotterCarLeft", "SpotterCarRight", "CarLeftRight", "TotalCars", "AbsLevel", "TractionControlLevel",
            "EngineMap", "InPitLane", "PitStopRequired", "RainIntensity", "TrackGripLevel", "TimeOfDay", "SessionTime", "WindSpeed",
            "WindDirection", "HeadlightsOn", "FlagGreen", "FlagYellow", "FlagBlue", "FlagWhite", "FlagCheckered", "FlagBlack", "FlagRed",
            "FlagOrange", "FlagDebris", "FlagDisqualification", "YellowFlagSector", "IncidentCount", "IncidentLimit", "Penalties"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> RFactor2Unavailable = new[]
        {
            "AbsEnabled", "TractionControlEnabled", "EngineMap", "TractionControlLevel2", "TractionControlLevel3", "SpotterCarLeft", "SpotterCarRight",
            "CarLeftRight", "FlagDebris", "FlagDisqualification", "IncidentLimit", "IncidentCount"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> LmuUnavailable = new[]
        {
            "AbsEnabled", "TractionControlEnabled", "GapBehind", "SpotterCarLeft", "SpotterCarRight", "CarLeftRight",
            "FlagDebris", "FlagDisqualification", "IncidentLimit", "IncidentCount"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> AcEvoUnavailable = new[]
        {
            "AbsEnabled", "TractionControlEnabled", "AbsLevel", "TractionControlLevel", "TractionControlLevel2", "TractionControlLevel3",
            "EngineMap", "SessionTimeRemaining", "SpotterCarLeft", "SpotterCarRight", "CarLeftRight", "FlagGreen", "FlagYellow",
            "FlagBlue", "FlagWhite", "FlagCheckered", "FlagBlack", "FlagRed", "FlagOrange", "FlagDebris", "FlagDisqualification",
            "YellowFlagSector", "IncidentCount", "IncidentLimit", "Penalties"
        }.ToFrozenSet(StringComparer.Ordinal);

        private static readonly FrozenSet<string> Ams2Unavailable = new[]
        {
            "AbsEnabled", "TractionControlEnabled", "SteeringAngle", "LateralAccel", "LongitudinalAccel", "VerticalAccel", "YawRate",
            "RollRate", "PitchRate", "RollAngle", "PitchAngle", "CollisionForce", "TireSlipAngleFrontLeft",
            "TireSlipAngleFrontRight", "TireSlipAngleRearLeft", "TireSlipAngleRearRight", "BrakePressureFrontLeft",
            "BrakePressureFrontRight", "BrakePressureRearLeft", "BrakePressureRearRight", "FrontGrip", "RearGrip",
            "ManifoldPressure", "ErsBatteryPercent", "CloudCover", "Humidity", "IsNightSession", "TimeOfDay",
            "TrackGripLevel", "TrackState", "SessionTime", "SpotterCarLeft", "SpotterCarRight", "CarLeftRight",
            "EngineMap", "TractionControlLevel2", "TractionControlLevel3", "FlagDebris", "YellowFlagSector",
            "IncidentCount", "IncidentLimit", "Penalties"
        }.ToFrozenSet(StringComparer.Ordinal);

        /// <summary>
        /// Keys are sim ids compared ordinally, so "IRacing" and "iracing" are different keys; an
        /// id with no entry here makes every non-competitor field count as provided.
        /// </summary>
        private static readonly FrozenDictionary<string, FrozenSet<string>> UnavailableBySim = new Dictionary<string, FrozenSet<string>>(StringComparer.Ordinal)
        {
            ["IRacing"] = IRacingUnavailable,
            ["acc"] = AccFamilyUnavailable,
            ["acrally"] = AcRallyUnavailable,
            ["ac1"] = Ac1Unavailable,
            ["rFactor2"] = RFactor2Unavailable,
            ["lmu"] = LmuUnavailable,
            ["acevo"] = AcEvoUnavailable,
            ["ams2"] = Ams2Unavailable
        }.ToFrozenDictionary(StringComparer.Ordinal);
        /// <summary>
        /// Same sets wrapped in span-keyed alternate lookups, so callers holding a
        /// ReadOnlySpan&lt;char&gt; slice of a binding can test membership without allocating a
        /// substring. It reads UnavailableBySim during static init, so it must stay declared after
        /// it.
        /// </summary>
        private static readonly FrozenDictionary<string, FrozenSet<string>.AlternateLookup<ReadOnlySpan<char>>> UnavailableBySimSpanLookup = UnavailableBySim
            .ToFrozenDictionary(static entry => entry.Key, static entry => entry.Value.GetAlternateLookup<ReadOnlySpan<char>>(), StringComparer.Ordinal);

        /// <summary>
        /// Competitor sets are keyed by the same sim ids; "lmu" reuses the rFactor2 set. Values
        /// hold leaf names only, matched after IsCompetitorFieldProvided strips any path before the
        /// last dot.
        /// </summary>
        private static readonly FrozenDictionary<string, FrozenSet<string>> CompetitorUnavailableBySim = new Dictionary<string, FrozenSet<string>>(StringComparer.Ordinal)
        {
            ["IRacing"] = IRacingCompetitorUnavailable,
            ["rFactor2"] = RFactor2CompetitorUnavailable,
            ["lmu"] = RFactor2CompetitorUnavailable,
            ["ams2"] = Ams2CompetitorUnavailable,
            ["acc"] = AccCompetitorUnavailable,
            ["ac1"] = Ac1CompetitorUnavailable,
            ["acevo"] = AcEvoCompetitorUnavailable
        }.ToFrozenDictionary(StringComparer.Ordinal);
        /// <summary>
        /// Span-lookup mirror of CompetitorUnavailableBySim, which must be declared before it for
        /// the same initialization-order reason.
        /// </summary>
        private static readonly FrozenDictionary<string, FrozenSet<string>.AlternateLookup<ReadOnlySpan<char>>> CompetitorUnavailableBySimSpanLookup = CompetitorUnavailableBySim
            .ToFrozenDictionary(static entry => entry.Key, static entry => entry.Value.GetAlternateLookup<ReadOnlySpan<char>>(), StringComparer.Ordinal);

        /// <summary>
        /// Takes a bare field name, not a binding, so no "Telemetry." prefix is stripped; a
        /// "Competitors." prefix still routes to the competitor check.
        /// </summary>
        public static bool IsProvided(string simId, string fieldName)
        {
            return IsFieldProvided(simId, fieldName.AsSpan());
        }

        /// <summary>
        /// Expects the part after "Competitors."; the leaf after its last dot is what gets checked,
        /// e.g. "Leader.ClassName" checks "ClassName".
        /// </summary>
        public static bool IsCompetitorFieldProvided(string simId, string competitorField)
        {
            return IsCompetitorFieldProvided(simId, competitorField.AsSpan());
        }

        public static bool IsBindingProvided(string simId, string binding)
        {
            // An empty result means the binding is null, empty or a dotted non-telemetry path,
            // none of which this class judges, so it reports them as provided.
            var field = GetFieldName(binding);
            return field.IsEmpty || IsFieldProvided(simId, field);
        }

        /// <summary>
        /// True when the sim appears in any of the three tables; null, empty or unknown ids give
        /// false.
        /// </summary>
        public static bool DeclaresUnwrittenFields(string simId)
        {
            return !string.IsNullOrEmpty(simId)
                && (UnavailableBySim.ContainsKey(simId)
                    || CompetitorUnavailableBySim.ContainsKey(simId)
                    || SimsWithoutCompetitorSurface.Contains(simId));
        }

        public static ReadOnlySpan<char> GetTelemetryFieldName(string binding)
        {
            return GetFieldName(binding);
        }

        /// <summary>
        /// Order matters: a missing frame and unjudged bindings return true before the IsNull
        /// check, so they never show as idle. A null frame then marks every telemetry field
        /// unavailable, before any per-sim lookup is done.
        /// </summary>
        public static bool IsProvided(TelemetryData? frame, string binding)
        {
            if (frame == null)
            {
                // No frame yet: availability cannot be decided, so widgets render their normal loading state.
                return true;
            }

            var field = GetFieldName(binding);
            if (field.IsEmpty)
            {
                return true;
            }
            if (frame.IsNull)
            {
                return false;
            }

            // Frame-level override: when the frame flags competitors as unavailable, every
            // "Competitors." field is unwritten, even for sims whose tables would list it as
            // written.
            if (frame.CompetitorsUnavailable
                && field.StartsWith(CompetitorNamespace, StringComparison.Ordinal))
            {
                return false;
            }

            return IsFieldProvided(frame.SimId, field);
        }

        /// <summary>
        /// Walks AllCompetitorFields and keeps each name absent from the provided array, e.g.
        /// passing "CarId" and "Count" yields every other name. Names in the provided array that
        /// are not in AllCompetitorFields are ignored.
        /// </summary>
        private static FrozenSet<string> CompetitorFieldsOtherThan(params string[] provided)
        {
            var fields = new List<string>(AllCompetitorFields.Length);
            foreach (var field in AllCompetitorFields)
            {
                if (Array.IndexOf(provided, field) < 0)
                {
                    fields.Add(field);
                }
            }

            return fields.ToFrozenSet(StringComparer.Ordinal);
        }

        private static bool IsFieldProvided(string simId, ReadOnlySpan<char> fieldName)
        {
            // With no sim id, nothing can be ruled out, so every field is treated as written.
            if (string.IsNullOrEmpty(simId))
            {
                return true;
            }

            // The prefix is removed before delegating, e.g. "Competitors.Leader.BestLapTime"
            // becomes "Leader.BestLapTime", whose leaf "BestLapTime" is what the competitor set is
            // checked against.
            if (fieldName.StartsWith(CompetitorNamespace, StringComparison.Ordinal))
            {
                return IsCompetitorFieldProvided(simId, fieldName[CompetitorNamespace.Length..]);
            }

            // A field is unavailable only when the sim has a set and the set contains the exact
            // name; sims without an entry provide everything.
            return !UnavailableBySimSpanLookup.TryGetValue(simId, out var unavailable)
                   || !unavailable.Contains(fieldName);
        }

        private static bool IsCompetitorFieldProvided(string simId, ReadOnlySpan<char> competitorField)
        {
            if (string.IsNullOrEmpty(simId))
            {
                return true;
            }

            // Checked before leaf extraction, so even an empty or odd path is reported unwritten
            // for these sims.
            if (SimsWithoutCompetitorSurface.Contains(simId))
            {
                return false;
            }

            // Only the last segment matters, so indexed or nested paths like "Ahead.0.GapToPlayer"
            // are all judged as "GapToPlayer".
            var separatorIndex = competitorField.LastIndexOf('.');
            var leafName = separatorIndex < 0 ? competitorField : competitorField[(separatorIndex + 1)..];
            // A trailing dot leaves an empty leaf, which is treated as provided rather than as
            // unwritten.
            if (leafName.IsEmpty)
            {
                return true;
            }

            // For ac1 with leaf "Speed", the set built by CompetitorFieldsOtherThan contains it,
            // so this returns false; leaf "CarId" is absent from that set and returns true.
            return !CompetitorUnavailableBySimSpanLookup.TryGetValue(simId, out var unavailable)
                   || !unavailable.Contains(leafName);
        }

        private static ReadOnlySpan<char> GetFieldName(string binding)
        {
            if (string.IsNullOrEmpty(binding))
            {
                return ReadOnlySpan<char>.Empty;
            }

            // "Telemetry.Speed" yields "Speed", and "Telemetry.Competitors.Leader.Position" yields
            // "Competitors.Leader.Position", keeping the competitor prefix for IsFieldProvided to
            // detect.
            if (binding.StartsWith(TelemetryNamespace, StringComparison.Ordinal))
            {
                return binding.AsSpan(TelemetryNamespace.Length);
            }

            // Without the "Telemetry." prefix, an undotted binding is taken as a bare field name.
            // A dotted one, including "Competitors.X" written without "Telemetry.", yields empty
            // and so is always reported as provided.
            return binding.Contains('.', StringComparison.Ordinal) ? ReadOnlySpan<char>.Empty : binding.AsSpan();
        }
    }
}
