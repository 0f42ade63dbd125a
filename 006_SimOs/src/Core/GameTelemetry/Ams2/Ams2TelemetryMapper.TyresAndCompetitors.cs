using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Ams2
{
    internal static partial class Ams2TelemetryMapper
    {
        /// <summary>
        /// Kilopascal to psi, the unit of the model's tyre pressures.
        /// </summary>
        private const float PsiPerKilopascal = 0.14504f;

        private static void MapTyresAndBrakes(in Ams2SharedMemory memory, TelemetryData data)
        {
            ReadOnlySpan<float> left = memory.TyreTempLeft;
            ReadOnlySpan<float> center = memory.TyreTempCenter;
            ReadOnlySpan<float> right = memory.TyreTempRight;
            data.TireTempFrontLeft = AverageTyreTemp(left, center, right, TyreFrontLeft);
            data.TireTempFrontRight = AverageTyreTemp(left, center, right, TyreFrontRight);
            data.TireTempRearLeft = AverageTyreTemp(left, center, right, TyreRearLeft);
            data.TireTempRearRight = AverageTyreTemp(left, center, right, TyreRearRight);

            data.TirePressureFrontLeft = memory.AirPressure[TyreFrontLeft] * PsiPerKilopascal;
            data.TirePressureFrontRight = memory.AirPressure[TyreFrontRight] * PsiPerKilopascal;
            data.TirePressureRearLeft = memory.AirPressure[TyreRearLeft] * PsiPerKilopascal;
            data.TirePressureRearRight = memory.AirPressure[TyreRearRight] * PsiPerKilopascal;

            // The game reports wear from 0 (new) to 1 (worn), as the model does.
            data.TireWearFrontLeft = memory.TyreWear[TyreFrontLeft];
            data.TireWearFrontRight = memory.TyreWear[TyreFrontRight];
            data.TireWearRearLeft = memory.TyreWear[TyreRearLeft];
            data.TireWearRearRight = memory.TyreWear[TyreRearRight];

            data.BrakeTempFrontLeft = memory.BrakeTempCelsius[TyreFrontLeft];
            data.BrakeTempFrontRight = memory.BrakeTempCelsius[TyreFrontRight];
            data.BrakeTempRearLeft = memory.BrakeTempCelsius[TyreRearLeft];
            data.BrakeTempRearRight = memory.BrakeTempCelsius[TyreRearRight];

            // Metres to millimetres.
            data.SuspensionTravelFrontLeft = MathF.Abs(memory.SuspensionTravel[TyreFrontLeft]) * 1000f;
            data.SuspensionTravelFrontRight = MathF.Abs(memory.SuspensionTravel[TyreFrontRight]) * 1000f;
            data.SuspensionTravelRearLeft = MathF.Abs(memory.SuspensionTravel[TyreRearLeft]) * 1000f;
            data.SuspensionTravelRearRight = MathF.Abs(memory.SuspensionTravel[TyreRearRight]) * 1000f;

            string compound = RacingTelemetryMath.GetString(memory.TyreCompound[TyreFrontLeft]);
            if (!string.IsNullOrEmpty(compound))
            {
                data.TireCompound = compound;
            }

            data.BrakeBias = memory.BrakeBias;
        }

        /// <summary>
        /// Feeds every active participant to the tracker and publishes the tracker's grid.
        /// </summary>
        private static void MapCompetitors(in Ams2SharedMemory memory, TelemetryData data, CompetitorTracker competitorTracker)
        {
            int count = Math.Min(memory.NumParticipants, MaxStoredParticipants);
            if (count <= 0)
            {
                return;
            }

            competitorTracker.SetTrackLength(memory.TrackLength);
            if (memory.ViewedParticipantIndex != UnsetSentinel)
            {
                competitorTracker.SetPlayerCarId(memory.ViewedParticipantIndex);
            }

            float sessionTime = (float)data.SessionTime.TotalSeconds;
            ReadOnlySpan<Ams2ParticipantInfo> participants = memory.ParticipantInfo;
            for (int i = 0; i < count; i++)
            {
                Ams2ParticipantInfo participant = participants[i];
                if (participant.IsActive == 0)
                {
                    continue;
                }

                float lastLap = memory.LastLapTimes[i];
                float bestLap = memory.FastestLapTimes[i];
                var sample = new CompetitorSample
                {
                    CarId = i,
                    Position = (int)participant.RacePosition,
                    CurrentLap = (int)participant.CurrentLap,
                    LapsCompleted = (int)participant.LapsCompleted,
                    LapDistancePercent = memory.TrackLength > 0f ? participant.CurrentLapDistance / memory.TrackLength : 0f,
                    LastLapTime = lastLap > 0f ? lastLap : 0f,
                    BestLapTime = bestLap > 0f ? bestLap : 0f,
                    SessionTime = sessionTime,
                    // Metres per second to km/h, as for the player.
                    Speed = memory.Speeds[i] * 3.6f,
                    CurrentSector = participant.CurrentSector >= 0 ? participant.CurrentSector + 1 : 0,
                    PitState = MapCompetitorPitState((Ams2PitMode)memory.PitModes[i]),
                    FlagState = MapCompetitorFlagState((Ams2FlagColour)memory.HighestFlagColours[i]),
                    DriverName = NonEmptyOrNull(RacingTelemetryMath.GetString(participant.Name)),
                    CarModel = NonEmptyOrNull(RacingTelemetryMath.GetString(memory.CarNames[i])),
                    ClassName = NonEmptyOrNull(RacingTelemetryMath.GetString(memory.CarClassNames[i])),
                    WorldPositionX = participant.WorldPosition[0],
                    WorldPositionY = participant.WorldPosition[1],
                    WorldPositionZ = participant.WorldPosition[2],
                };
                competitorTracker.UpdateCompetitor(in sample);
            }

            data.Competitors = competitorTracker.BuildSnapshot();
        }
    }
}
