using SimOs.Models;
using System;

namespace SimOs.Core.Display.Preview;

public static class SampleRaceState
{
    private const int TotalLaps = 24;
    private const int StartLap = 8;
    private const float FuelPerLap = 2.8f;
    private const double StartLapProgress = 0.5;
    private const double OpeningBestLapSeconds = 102.105;
    private const double OpeningLastLapSeconds = 102.629;
    private const double SecondsBeforeStartLap = 722.4;
    private const double SessionDurationSeconds = 2700;
    private const float StartFuel = 42.6f;
    private const float FuelCapacity = 120f;
    private const double TireWearPerLap = 0.006;

    // The bar graph reference: the car's 8000 rpm shift rev.
    private const float MaxRpm = 8000f;

    // Single rate for everything that moves: speed = 186 - 28 * sin(0.22 t),
    // rpm = speed * (36.774 in 4th, 31.2 in 5th); throttle, brake, clutch and steering
    // angle all follow cos of the same phase.
    private const double MotionRate = 0.22;
    private const double FourthGearRpmPerKph = 36.774;
    private const double FifthGearRpmPerKph = 31.2;
    private const float FifthGearSpeed = 205f;

    public static TelemetryData Create() => At(TimeSpan.Zero);

    /// <summary>
    /// The sample race at a point in time: a Porsche 911 GT3 R at Spa (7.004 km) in a
    /// 24-lap race, starting halfway through lap 8. Lap times vary around a 102 s best,
    /// fuel burns at 2.8 L/lap and tyres wear 0.6% per lap; the laps repeat in a loop.
    /// </summary>
    /// <param name="elapsed">How far into the sample the clock is;
    /// <see cref="TimeSpan.Zero"/> for the start.</param>
    public static TelemetryData At(TimeSpan elapsed)
    {
        // A negative elapsed time wraps back into the loop rather than running before the start,
        // because the clock is reduced with a positive modulo.
        double seconds = elapsed.TotalSeconds;

        // The laps differ in length, so the loop clock is walked lap by lap rather than
        // divided by a fixed length.
        double loopClock = StartLapProgress * LapSeconds[0]
            + PositiveModulo(seconds, LoopSeconds - StartLapProgress * LapSeconds[0]);
        int lapIndex = 0;
        double lapStart = 0;
        // The last lap is never stepped past, so a clock at or beyond the loop end stays on that
        // lap and progress is clamped to 1.
        while (lapIndex < LapSeconds.Length - 1 && loopClock >= lapStart + LapSeconds[lapIndex])
            lapStart += LapSeconds[lapIndex++];
        double lapTime = loopClock - lapStart;
        double lapLength = LapSeconds[lapIndex];

        double progress = Math.Clamp(lapTime / lapLength, 0, 1);
        double bestLap = BestBeforeLap[lapIndex];
        // The first lap has no earlier lap in the table, so its last lap time is the fixed opening
        // value.
        double lastLap = lapIndex == 0 ? OpeningLastLapSeconds : LapSeconds[lapIndex - 1];
        double delta = LapDeltas[lapIndex] * progress;

        // Fuel and tyre wear are counted from the middle of the starting lap.
        int currentLap = StartLap + lapIndex;
        // This is 0 at the start and reaches 11.5 at the end of the loop. For example, lap index 2
        // at progress 0.25 gives 1.75 laps and 42.6 - 4.9 = 37.7 L.
        double lapsCompleted = lapIndex + progress - StartLapProgress;
        float fuelLevel = StartFuel - (float)(FuelPerLap * lapsCompleted);
        // The laps still to run include the rest of the current one. On lap 8 at progress 0.5 that
        // is 24 - 7 - 0.5 = 16.5 laps, or 46.2 L, so the delta starts at -3.6 L and a pit stop is
        // shown as needed.
        float fuelToFinish = (float)((TotalLaps - (currentLap - 1) - progress) * FuelPerLap);
        float fuelDelta = fuelLevel - fuelToFinish;

        // The session clock is the time before the starting lap plus the loop clock.
        double sessionTime = SecondsBeforeStartLap + loopClock;
        float tyreWear = (float)(TireWearPerLap * lapsCompleted);

        // Fifth gear above 205 km/h, fourth below; rpm follows the gear's ratio.
        double motion = MotionRate * seconds;
        // Speed runs between 158 and 214 km/h. The motion phase uses the raw elapsed seconds, not
        // the loop clock, so it does not restart when the laps wrap.
        float speed = (float)(186.0 - 28.0 * Math.Sin(motion));
        int gear = speed > FifthGearSpeed ? 5 : 4;
        // At 205 km/h in fifth this gives 6396 rpm, and at 204 km/h in fourth it gives about 7502
        // rpm. The result is still capped at MaxRpm.
        double rpmPerKph = gear == 5 ? FifthGearRpmPerKph : FourthGearRpmPerKph;
        // Braking and the clutch act only during the half of the cycle where the cosine is
        // positive, while throttle rises in the other half.
        double phase = Math.Max(0, Math.Cos(motion));

        return new TelemetryData {
            IsNull = false,
            CarName = "Porsche 911 GT3 R",
            CarNameShort = "911 GT3 R",
            TrackId = "spa-francorchamps",
            TrackLengthKm = 7.004f,
            SessionType = "Race",

            // Motion
            Speed = speed,
            SpeedUnitOfMeasurement = "kph",
            Gear = gear,
            MaxRpm = MaxRpm,
            Rpm = Math.Min((float)(speed * rpmPerKph), MaxRpm),
            ThrottlePercentage = (float)(0.18 + 0.82 * Math.Max(0, -Math.Cos(motion))),
            BrakePercentage = (float)(0.62 * phase),
            ClutchPercentage = (float)(0.35 * Math.Pow(phase, 6)),
            SteeringAngle = (float)(-4.5 * Math.Cos(motion * 1.4)),

            // Race state
            SessionTime = TimeSpan.FromSeconds(sessionTime),
            ElapsedTime = TimeSpan.FromSeconds(sessionTime),
            SessionDuration = (float)SessionDurationSeconds,
            SessionTimeRemaining = (float)(SessionDurationSeconds - sessionTime),
            Position = 3,
            TotalCars = 20,
            ClassPosition = 2,
            TotalCarsInClass = 8,
            CurrentLap = currentLap,
            TotalLaps = TotalLaps,
            EstimatedLapsRemaining = TotalLaps - currentLap,
            SessionLapsRemaining = TotalLaps - currentLap,
            StintLapCount = currentLap - 1,
            LapDistancePercent = (float)progress,
            CurrentLapTime = TimeSpan.FromSeconds(lapTime),
            LastLapTime = TimeSpan.FromSeconds(lastLap),
            BestLapTime = TimeSpan.FromSeconds(bestLap),
            DeltaToBest = TimeSpan.FromSeconds(delta),
            EstimatedLapTime = TimeSpan.FromSeconds(bestLap + delta),

            // Sector splits in proportion to each sector's share of the lap.
            SectorCount = SectorShares.Length,
            CurrentSector = CurrentSectorOf(progress),
            SectorTime1 = SectorTime(0, progress, lapLength, lastLap),
            SectorTime2 = SectorTime(1, progress, lapLength, lastLap),
            SectorTime3 = SectorTime(2, progress, lapLength, lastLap),
            BestSectorTime1 = TimeSpan.FromSeconds(bestLap * SectorShares[0]),
            BestSectorTime2 = TimeSpan.FromSeconds(bestLap * SectorShares[1]),
            BestSectorTime3 = TimeSpan.FromSeconds(bestLap * SectorShares[2]),

            // Timing
            GapAhead = TimeSpan.FromSeconds(1.284 + 0.35 * Math.Sin(loopClock / 86.0)),
            GapBehind = TimeSpan.FromSeconds(0.873 + 0.25 * Math.Sin(loopClock / 67.0 + 1.1)),
            AheadDriverName = "M. Keller",
            BehindDriverName = "J. Okafor",

            // Fuel
            FuelLevel = fuelLevel,
            FuelCapacity = FuelCapacity,
            FuelPerLap = FuelPerLap,
            FuelUsedLastLap = FuelPerLap,
            FuelLapsRemaining = fuelLevel / FuelPerLap,
            FuelToFinish = fuelToFinish,
            FuelDelta = fuelDelta,
            FuelToAdd = Math.Max(0f, -fuelDelta),
            PitStopsNeeded = fuelDelta < 0f ? 1 : 0,
            PitStopRequired = fuelDelta < 0f,
            PitWindowOpen = true,
            InPitWindow = true,

            // Temperatures
            WaterTemp = 82f,
            OilTemp = 91f,
            OilPressure = 4.6f,
            TrackTemp = 31f,
            AirTemp = 22f,

            // Tyres
            TireCompound = "Medium",
            TireTempFrontLeft = 86f,
            TireTempFrontRight = 89f,
            TireTempRearLeft = 83f,
            TireTempRearRight = 85f,
            TirePressureFrontLeft = 27.6f,
            TirePressureFrontRight = 27.9f,
            TirePressureRearLeft = 27.2f,
            TirePressureRearRight = 27.4f,
            TireWearFrontLeft = 0.91f - tyreWear,
            TireWearFrontRight = 0.88f - tyreWear,
            TireWearRearLeft = 0.93f - tyreWear,
            TireWearRearRight = 0.92f - tyreWear,

            // Brakes
            BrakeTempFrontLeft = 412f,
            BrakeTempFrontRight = 428f,
            BrakeTempRearLeft = 318f,
            BrakeTempRearRight = 326f,
            BrakeBias = 0.542f,

            // Assists
            AbsLevel = 3,
            EngineMap = 1,
            TractionControlLevel = 4,
            TractionControlLevel2 = 2,
            TractionControlLevel3 = 1,

            // Stewarding
            IncidentCount = 2,
            IncidentLimit = 17
        };
    }

    /// <summary>
    /// There must be at least three entries, because the sector best times index SectorShares by
    /// position; changing the length changes the loop.
    /// </summary>
    private static readonly double[] LapDeltas = [-0.496, 0.284, 0.152, 0.417, 0.093, 0.338,
        0.211, 0.129, 0.376, 0.248, 0.065, 0.301]; // seconds against the best before each lap
    /// <summary>
    /// The shares must add up to 1 so that the sector splits sum to the lap and the last sector
    /// ends at progress 1.
    /// </summary>
    private static readonly double[] SectorShares = [0.30, 0.42, 0.28];
    /// <summary>
    /// These arrays must be declared before LoopSeconds, because static initialisers run in text
    /// order and BuildLaps fills them.
    /// </summary>
    private static readonly double[] LapSeconds = new double[LapDeltas.Length];
    private static readonly double[] BestBeforeLap = new double[LapDeltas.Length];
    private static readonly double LoopSeconds = BuildLaps();

    /// <summary>
    /// Derives the lap times one at a time: the best lap so far plus each lap's delta.
    /// Returns the length of the whole loop.
    /// </summary>
    private static double BuildLaps()
    {
        double best = OpeningBestLapSeconds;
        double total = 0;
        for (int i = 0; i < LapDeltas.Length; i++)
        {
            // Each lap is measured against the best from the laps before it. The first lap, at
            // -0.496, becomes 101.609 s and sets the new best.
            BestBeforeLap[i] = best;
            LapSeconds[i] = best + LapDeltas[i];
            best = Math.Min(best, LapSeconds[i]);
            total += LapSeconds[i];
        }
        return total;
    }

    private static int CurrentSectorOf(double progress)
    {
        double crossed = 0;
        for (int i = 0; i < SectorShares.Length; i++)
        {
            crossed += SectorShares[i];
            // Progress 0.5 gives sector 2, because 0.5 lies past 0.30 but is below 0.72.
            if (progress < crossed) return i + 1; // 1-based
        }
        return SectorShares.Length;
    }

    private static TimeSpan SectorTime(int sector, double progress, double lapSeconds, double lastLapSeconds)
    {
        double end = 0;
        for (int i = 0; i <= sector; i++) end += SectorShares[i];
        // A sector already completed this lap shows this lap's split, and any other sector shows
        // the last lap's.
        return TimeSpan.FromSeconds((progress >= end ? lapSeconds : lastLapSeconds) * SectorShares[sector]);
    }

    private static double PositiveModulo(double value, double modulus)
    {
        double result = value % modulus;
        return result < 0 ? result + modulus : result;
    }
}
