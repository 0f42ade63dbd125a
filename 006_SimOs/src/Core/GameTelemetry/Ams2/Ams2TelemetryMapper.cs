/*
 * Copies one shared memory snapshot into a TelemetryData object through a fixed series of private
 * mapping steps. Along the way it converts units, decodes bit flags and enumerations, and skips
 * values the snapshot marks as unset. Most steps write a field only when the source value passes a
 * guard, such as being non-negative or not -1. A field that fails its guard keeps whatever the
 * TelemetryData held before. The three-argument Map takes a CompetitorTracker that a caller can
 * keep between frames; the two-argument Map builds a new one on each call.
 */
using System;
using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Ams2
{
    internal static partial class Ams2TelemetryMapper
    {
        /// <summary>
        /// -1 marks an unset index or setting in the snapshot; any field holding it is skipped.
        /// </summary>
        private const int UnsetSentinel = -1;
        /// <summary>
        /// Upper bound on the participant array; it guards the index even when NumParticipants
        /// reports a larger count.
        /// </summary>
        private const int MaxStoredParticipants = 64;
        private const int TyreFrontLeft = 0;
        private const int TyreFrontRight = 1;
        private const int TyreRearLeft = 2;
        private const int TyreRearRight = 3;

        /// <summary>
        /// Bit positions in the snapshot's CarFlags word; MapAssists tests them with HasFlag.
        /// </summary>
        [Flags]
        private enum Ams2CarFlags : uint
        {
            None = 0,
            Headlight = 1 << 0,
            EngineActive = 1 << 1,
            EngineWarning = 1 << 2,
            SpeedLimiter = 1 << 3,
            Abs = 1 << 4,
            Handbrake = 1 << 5,
            Tcs = 1 << 6,
            Scs = 1 << 7
        }

        /// <summary>
        /// DrsState bits; only AvailableNow and Active are read here.
        /// </summary>
        [Flags]
        private enum Ams2DrsState : uint
        {
            None = 0,
            Installed = 1 << 0,
            ZoneRules = 1 << 1,
            AvailableNext = 1 << 2,
            AvailableNow = 1 << 3,
            Active = 1 << 4
        }

        private enum Ams2FlagColour : uint
        {
            None = 0,
            Green = 1,
            Blue = 2,
            WhiteSlowCar = 3,
            WhiteFinalLap = 4,
            Red = 5,
            Yellow = 6,
            DoubleYellow = 7,
            BlackAndWhite = 8,
            BlackOrangeCircle = 9,
            Black = 10,
            Chequered = 11
        }

        private enum Ams2GameState : uint
        {
            Exited = 0,
            FrontEnd = 1,
            InGamePlaying = 2,
            InGamePaused = 3,
            InGameInMenuTimeTicking = 4,
            InGameRestarting = 5,
            InGameReplay = 6,
            FrontEndReplay = 7
        }

        private enum Ams2LaunchStage : int
        {
            Invalid = -1,
            Off = 0,
            Rev = 1,
            On = 2
        }

        private enum Ams2PitMode : uint
        {
            None = 0,
            DrivingIntoPits = 1,
            InPit = 2,
            DrivingOutOfPits = 3,
            InGarage = 4,
            DrivingOutOfGarage = 5
        }

        public static void Map(in Ams2SharedMemory memory, TelemetryData data)
        {
            Map(in memory, data, new CompetitorTracker());
        }

        /// <summary>
        /// IsPaused is true only for InGamePaused; the menu-with-time-ticking and replay states
        /// count as not paused.
        /// </summary>
        public static void Map(in Ams2SharedMemory memory, TelemetryData data, CompetitorTracker competitorTracker)
        {
            data.SimId = "ams2";
            data.IsNull = false;
            data.SimBuild = memory.BuildVersionNumber.ToString();
            data.SessionState = (int)memory.SessionState;
            data.IsPaused = memory.GameState == (uint)Ams2GameState.InGamePaused;

            MapViewedParticipant(in memory, data);
            MapVehicleAndControls(in memory, data);
            MapTyresAndBrakes(in memory, data);
            MapTiming(in memory, data);
            MapFlagsAndPitState(in memory, data);
            MapAssists(in memory, data);
            MapWeatherAndTrack(in memory, data);
            MapIdentity(in memory, data);
            MapCompetitors(in memory, data, competitorTracker);
        }

        private static void MapViewedParticipant(in Ams2SharedMemory memory, TelemetryData data)
        {
            int viewedIndex = memory.ViewedParticipantIndex;
            // Leaves every per-participant field untouched when no participant is viewed, or when
            // the index lies past the reported count or the stored array.
            if (viewedIndex == UnsetSentinel || viewedIndex >= memory.NumParticipants || viewedIndex >= MaxStoredParticipants)
            {
                return;
            }

            ReadOnlySpan<Ams2ParticipantInfo> participants = memory.ParticipantInfo;
            Ams2ParticipantInfo viewed = participants[viewedIndex];
            data.PlayerCarId = viewedIndex;
            data.Position = (int)viewed.RacePosition;
            data.CurrentLap = (int)viewed.CurrentLap;
            // Negative sectors are skipped; otherwise the zero-based sector becomes one-based,
            // e.g. 0 becomes 1.
            if (viewed.CurrentSector >= 0)
            {
                data.CurrentSector = viewed.CurrentSector + 1;
            }

            // The guard avoids dividing by zero; e.g. 2500 along a 5000 track gives 0.5, a
            // fraction rather than a 0 to 100 value.
            if (memory.TrackLength > 0f)
            {
                data.LapDistancePercent = viewed.CurrentLapDistance / memory.TrackLength;
            }
        }

        private static void MapVehicleAndControls(in Ams2SharedMemory memory, TelemetryData data)
        {
            // Multiplying by 3.6 turns metres per second into kilometres per hour, matching the
            // "kph" unit; e.g. 50 becomes 180.
            data.Speed = memory.Speed * 3.6f;
            data.SpeedUnitOfMeasurement = "kph";
            data.Rpm = memory.Rpm;
            data.MaxRpm = memory.MaxRPM;
            data.Gear = memory.Gear;
            data.ThrottlePercentage = memory.Throttle;
            data.BrakePercentage = memory.Brake;
            data.ClutchPercentage = memory.Clutch;
            // FuelLevel is scaled by capacity to give an amount, e.g. 0.25 of a 100 capacity gives
            // 25.
            data.FuelLevel = memory.FuelLevel * memory.FuelCapacity;
            data.FuelCapacity = memory.FuelCapacity;
            data.WaterTemp = memory.WaterTempCelsius;
            data.OilTemp = memory.OilTempCelsius;
            // Dividing kilopascals by 100 gives bar, e.g. 350 becomes 3.5.
            data.OilPressure = memory.OilPressureKPa / 100f;
        }

        /// <summary>
        /// Mean of the three readings for one tyre index, e.g. 80, 90 and 100 average to 90.
        /// </summary>
        private static float AverageTyreTemp(ReadOnlySpan<float> left, ReadOnlySpan<float> center, ReadOnlySpan<float> right, int index)
        {
            return (left[index] + center[index] + right[index]) / 3f;
        }

        private static void MapTiming(in Ams2SharedMemory memory, TelemetryData data)
        {
            // Current lap time is always copied. The times below are copied only when
            // non-negative, and last lap only when positive, so negative values never become
            // negative TimeSpans.
            data.CurrentLapTime = TimeSpan.FromSeconds(memory.CurrentTime);
            if (memory.LastLapTime > 0f)
            {
                data.LastLapTime = TimeSpan.FromSeconds(memory.LastLapTime);
            }

            if (memory.BestLapTime >= 0f)
            {
                data.BestLapTime = TimeSpan.FromSeconds(memory.BestLapTime);
            }

            if (memory.SplitTimeAhead >= 0f)
            {
                data.GapAhead = TimeSpan.FromSeconds(memory.SplitTimeAhead);
            }

            if (memory.SplitTimeBehind >= 0f)
            {
                data.GapBehind = TimeSpan.FromSeconds(memory.SplitTimeBehind);
            }

            if (memory.CurrentSector1Time >= 0f)
            {
                data.SectorTime1 = TimeSpan.FromSeconds(memory.CurrentSector1Time);
            }

            if (memory.CurrentSector2Time >= 0f)
            {
                data.SectorTime2 = TimeSpan.FromSeconds(memory.CurrentSector2Time);
            }

            if (memory.CurrentSector3Time >= 0f)
            {
                data.SectorTime3 = TimeSpan.FromSeconds(memory.CurrentSector3Time);
            }

            if (memory.FastestSector1Time >= 0f)
            {
                data.BestSectorTime1 = TimeSpan.FromSeconds(memory.FastestSector1Time);
            }

            if (memory.FastestSector2Time >= 0f)
            {
                data.BestSectorTime2 = TimeSpan.FromSeconds(memory.FastestSector2Time);
            }

            if (memory.FastestSector3Time >= 0f)
            {
                data.BestSectorTime3 = TimeSpan.FromSeconds(memory.FastestSector3Time);
            }

            if (memory.EventTimeRemaining >= 0f)
            {
                // Divided by 1000, e.g. 90000 becomes 90.
                data.SessionTimeRemaining = memory.EventTimeRemaining / 1000f;
            }

            if (memory.SessionDuration > 0f)
            {
                // Scaled by 60, e.g. 30 becomes 1800; a positive duration is also the only thing
                // here that marks the race as timed.
                data.SessionDuration = memory.SessionDuration * 60f;
                data.IsTimedRace = true;
            }

            if (memory.LapsInEvent > 0)
            {
                data.TotalLaps = (int)memory.LapsInEvent;
            }

            // Zero sectors passes this guard, whereas laps must be above zero to be copied.
            if (memory.NumSectors >= 0)
            {
                data.SectorCount = memory.NumSectors;
            }

            if (memory.NumParticipants >= 0)
            {
                data.TotalCars = memory.NumParticipants;
            }

            if (memory.TrackLength > 0f)
            {
                data.TrackLengthKm = memory.TrackLength / 1000f;
            }

            // Any non-zero invalidation value marks the lap as not clean.
            data.IsCleanLap = memory.LapInvalidated == 0;
        }

        private static void MapFlagsAndPitState(in Ams2SharedMemory memory, TelemetryData data)
        {
            // Only the single highest flag colour sets a flag; None and unknown codes set nothing,
            // and no flag is cleared here.
            Ams2FlagColour highestFlag = (Ams2FlagColour)memory.HighestFlagColour;
            switch (highestFlag)
            {
                case Ams2FlagColour.Green:
                    data.FlagGreen = true;
                    break;
                case Ams2FlagColour.Blue:
                    data.FlagBlue = true;
                    break;
                case Ams2FlagColour.WhiteSlowCar:
                case Ams2FlagColour.WhiteFinalLap:
                    data.FlagWhite = true;
                    break;
                case Ams2FlagColour.Red:
                    data.FlagRed = true;
                    break;
                case Ams2FlagColour.Yellow:
                case Ams2FlagColour.DoubleYellow:
                    data.FlagYellow = true;
                    break;
                case Ams2FlagColour.BlackAndWhite:
                    data.FlagBlack = true;
                    break;
                case Ams2FlagColour.BlackOrangeCircle:
                    data.FlagOrange = true;
                    break;
                // Black sets both the black and disqualification flags, while BlackAndWhite sets
                // black only.
                case Ams2FlagColour.Black:
                    data.FlagBlack = true;
                    data.FlagDisqualification = true;
                    break;
                case Ams2FlagColour.Chequered:
                    data.FlagCheckered = true;
                    break;
            }

            Ams2PitMode pitMode = (Ams2PitMode)memory.PitMode;
            // InPit counts as both in the pit box and in the pit lane; the garage states count as
            // neither.
            data.InPitBox = pitMode == Ams2PitMode.InPit;
            data.InPitLane = pitMode is Ams2PitMode.DrivingIntoPits or Ams2PitMode.InPit or Ams2PitMode.DrivingOutOfPits;
            data.IsInGarage = pitMode is Ams2PitMode.InGarage or Ams2PitMode.DrivingOutOfGarage;

            Ams2DrsState drsState = (Ams2DrsState)memory.DrsState;
            // Availability needs the AvailableNow bit; AvailableNext alone leaves it false.
            data.DrsAvailable = drsState.HasFlag(Ams2DrsState.AvailableNow);
            data.DrsActive = drsState.HasFlag(Ams2DrsState.Active);

            Ams2LaunchStage launchStage = (Ams2LaunchStage)memory.LaunchStage;
            // Both the revving and engaged launch stages count as active; Invalid and Off do not.
            data.LaunchControlActive = launchStage is Ams2LaunchStage.Rev or Ams2LaunchStage.On;
        }

        private static void MapAssists(in Ams2SharedMemory memory, TelemetryData data)
        {
            // AbsActive comes from AntiLockActive rather than the Abs bit; neither the Abs nor the
            // Handbrake bit is read here.
            Ams2CarFlags carFlags = (Ams2CarFlags)memory.CarFlags;
            data.HeadlightsOn = carFlags.HasFlag(Ams2CarFlags.Headlight);
            data.EngineRunning = carFlags.HasFlag(Ams2CarFlags.EngineActive);
            data.EngineWarning = carFlags.HasFlag(Ams2CarFlags.EngineWarning);
            data.PitLimiterActive = carFlags.HasFlag(Ams2CarFlags.SpeedLimiter);
            data.TractionControlActive = carFlags.HasFlag(Ams2CarFlags.Tcs);
            data.EscActive = carFlags.HasFlag(Ams2CarFlags.Scs);
            data.AbsActive = memory.AntiLockActive != 0;

            // The -1 sentinel leaves the previous level in place.
            if (memory.AntiLockSetting != UnsetSentinel)
            {
                data.AbsLevel = memory.AntiLockSetting;
            }

            if (memory.TractionControlSetting != UnsetSentinel)
            {
                data.TractionControlLevel = memory.TractionControlSetting;
            }

            data.ErsDeployMode = memory.ErsDeploymentMode;
        }

        private static void MapWeatherAndTrack(in Ams2SharedMemory memory, TelemetryData data)
        {
            data.AirTemp = memory.AmbientTemperature;
            data.TrackTemp = memory.TrackTemperature;
            data.RainIntensity = memory.RainDensity;
            data.WindSpeed = memory.WindSpeed;
            // Atan2 gives radians from -π to π, and 57.295776 converts them to degrees. Negative
            // results get 360 added for a 0 to 360 bearing; e.g. direction (0, -1) gives -90,
            // stored as 270.
            float bearing = MathF.Atan2(memory.WindDirectionY, memory.WindDirectionX) * 57.295776f;
            data.WindDirection = bearing < 0f ? bearing + 360f : bearing;
        }

        private static void MapIdentity(in Ams2SharedMemory memory, TelemetryData data)
        {
            string carName = RacingTelemetryMath.GetString(memory.CarName);
            string carClass = RacingTelemetryMath.GetString(memory.CarClassName);
            // Name, short name and car path are all skipped when the name is empty; the short name
            // is simply the full name, and the class may be empty.
            if (!string.IsNullOrEmpty(carName))
            {
                data.CarName = carName;
                data.CarNameShort = carName;
                data.CarPath = RacingTelemetryMath.ComposeCarId(carName, carClass);
            }

            string track = RacingTelemetryMath.GetString(memory.TrackLocation);
            if (!string.IsNullOrEmpty(track))
            {
                data.TrackId = track;
            }
        }

        /// <summary>
        /// Returns null for null or empty input, otherwise the value unchanged.
        /// </summary>
        private static string? NonEmptyOrNull(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Unlisted codes map to Unknown rather than OnTrack.
        /// </summary>
        private static CompetitorPitState MapCompetitorPitState(Ams2PitMode pitMode)
        {
            return pitMode switch
            {
                Ams2PitMode.None => CompetitorPitState.OnTrack,
                Ams2PitMode.DrivingIntoPits => CompetitorPitState.EnteringPits,
                Ams2PitMode.InPit => CompetitorPitState.InPitBox,
                Ams2PitMode.DrivingOutOfPits => CompetitorPitState.ExitingPits,
                Ams2PitMode.InGarage => CompetitorPitState.InGarage,
                Ams2PitMode.DrivingOutOfGarage => CompetitorPitState.ExitingGarage,
                _ => CompetitorPitState.Unknown
            };
        }

        /// <summary>
        /// Codes without an arm fall to None; the two white codes and the two yellow codes each
        /// merge into one state, and Black joins BlackAndWhite as one Black state.
        /// </summary>
        private static CompetitorFlagState MapCompetitorFlagState(Ams2FlagColour flagColour)
        {
            return flagColour switch
            {
                Ams2FlagColour.None => CompetitorFlagState.None,
                Ams2FlagColour.Green => CompetitorFlagState.Green,
                Ams2FlagColour.Blue => CompetitorFlagState.Blue,
                Ams2FlagColour.WhiteSlowCar or Ams2FlagColour.WhiteFinalLap => CompetitorFlagState.White,
                Ams2FlagColour.Yellow or Ams2FlagColour.DoubleYellow => CompetitorFlagState.Yellow,
                Ams2FlagColour.BlackAndWhite or Ams2FlagColour.Black => CompetitorFlagState.Black,
                Ams2FlagColour.BlackOrangeCircle => CompetitorFlagState.BlackOrange,
                Ams2FlagColour.Chequered => CompetitorFlagState.Checkered,
                _ => CompetitorFlagState.None
            };
        }
    }
}
