/*
 * Replays one recorded lap as an endless race: At folds any elapsed time into a twelve-lap loop,
 * finds the loop lap, and undoes that lap's LapPace stretch to find the matching point in the
 * recording. The constructor works out everything At needs up front: lap start times, per-lap and
 * best sector times, fuel per lap, the starting session clock, the contact time, the backmarker's
 * pit timing and per-corner tire wear rates. Sample reads channels by blending neighbouring
 * samples, with special handling where lap distance and fuel used wrap at the line. BuildField
 * places each rival by a phase measured in recorded seconds of progress, ranks the field by
 * distance, and derives gaps, flags, spotter calls and headlight flashes. The instance's own
 * fields are written only in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using SimOs.Models;

namespace SimOs.Core.Display.Preview;

// Replays a recorded lap as a looping race preview. The car's own channels come from the
// recording, while the loop's lap times, flags, incidents, fuel, tire wear and the rest of
// the field are laid over it at fixed points of the loop.
public sealed class RecordedRacePreview
{
    /// <summary>
    /// LoadBundled opens this manifest resource and parses it with PreviewLap.Read.
    /// </summary>
    public const string ResourceName = "SimOs.Assets.Preview.brands-hatch-bmw-m4-gt3.previewlap";
    /// <summary>
    /// Loop lap 0 is reported as race lap FirstLap, so the twelve loop laps show as race laps 20
    /// through 31 and the last one ends at RaceLaps inside the checkered window.
    /// </summary>
    public const int RaceLaps = 31;
    public const int FirstLap = 20;
    public const int LoopLaps = 12;

    /// <summary>
    /// Race lap of the GT tire stop: stint length and tire age count from it, so race lap 20 opens
    /// with nine laps on the tires. PrototypePitStopLap also caps the loop-lap search in At at 11
    /// and sets the laps-remaining figures.
    /// </summary>
    private const int PitStopLap = 10;
    private const int PrototypePitStopLap = 11;
    /// <summary>
    /// The preview starts with two incidents and adds two more once the contact has happened, for
    /// four against a limit of 17.
    /// </summary>
    private const int IncidentsBeforeContact = 2;
    private const int IncidentsForContact = 2;
    private const int IncidentLimit = 17;
    private const int EngineMap = 1;
    /// <summary>
    /// Flag and contact laps are loop-lap indices counted from zero, not race laps: yellow on loop
    /// lap 2 shows during race lap 22, and contact on loop lap 8 happens during race lap 28.
    /// </summary>
    private const int FlagLapDebris = 1;
    private const int FlagLapYellow = 2;
    private const int FlagLapFurled = 5;
    private const int FlagLapBlack = 7;
    private const int ContactLap = 8;
    private const int PitWindowClosesLap = 8;
    /// <summary>
    /// One-hour session limit; SessionTimeRemaining is this value minus the synthetic session time.
    /// </summary>
    private const double SessionLimitSeconds = 60.0 * 60.0;
    /// <summary>
    /// Sector boundaries as lap-distance fractions; SectorOf and the sector-time switch in At both
    /// use them.
    /// </summary>
    private const double FirstSectorEnd = 0.33;
    private const double SecondSectorEnd = 0.66;
    /// <summary>
    /// Contact point as a lap-distance fraction on ContactLap. From there the collision force fades
    /// linearly to zero over CollisionSeconds, and the orange flag shows for MeatballSeconds.
    /// </summary>
    private const double ContactAt = 0.30;
    private const double CollisionForce = 3800.0;
    private const double CollisionSeconds = 0.25;
    private const double MeatballSeconds = 12.0;
    private const double RequiredRepairSeconds = 7.4;
    private const double OptionalRepairSeconds = 26.0;
    /// <summary>
    /// After contact the coolant reading climbs linearly by up to 18 degrees by the end of the
    /// loop, and EngineWarning trips once it reaches 98.
    /// </summary>
    private const double ContactCoolantRise = 18.0;
    private const double CoolantWarning = 98.0;
    private const double FuelMarginAtFinish = 0.6;
    private const double FuelReserve = 0.5;
    /// <summary>
    /// The fuel-per-lap estimate reads 0.14 high on loop lap 0 and settles linearly to the measured
    /// value by loop lap 5. On loop lap 2, for example, it reads 0.084 high.
    /// </summary>
    private const double FuelEstimateOverRead = 0.14;
    private const double FuelEstimateSettleLaps = 5.0;
    private const double LowFuelLaps = 1.5;
    /// <summary>
    /// Average wear per lap, and the tread level At treats as the end of useful life when it
    /// estimates tire laps remaining.
    /// </summary>
    private const double TireWearPerLap = 0.004;
    private const double TireCliff = 0.6;
    private const double TrackGrip = 0.97;
    /// <summary>
    /// A rival within this many seconds on the nearest-lap gap brings in the blue-flag logic.
    /// Headlight flashing is limited to the 0.4 to 0.8 s band inside it and toggles on a clock
    /// running four steps per second.
    /// </summary>
    private const double BlueFlagSeconds = 1.2;
    private const double AlongsideMeters = 5.0;
    private const double HeadlightNearSeconds = 0.4;
    private const double HeadlightFarSeconds = 0.8;
    private const double HeadlightFlashesPerSecond = 4.0;
    /// <summary>
    /// Car 1 completes 11.4 laps per loop against the player's 12, so the player laps it during the
    /// loop.
    /// </summary>
    private const double BackmarkerLapsPerLoop = 11.4;
    /// <summary>
    /// The pit lane covers 0.09 laps of distance, split evenly between the in and out halves, each
    /// taking 8.75 s, with 18 s standing in the box. Entry is at 97% of the lap.
    /// </summary>
    private const double PitLaneLaps = 0.09;
    private const double PitLaneSeconds = 8.75;
    private const double PitBoxSeconds = 18.0;
    private const double PitEntryAt = 0.97;
    private const double PitLaneSpeed = 72.0;
    /// <summary>
    /// Laps before the loop are taken as 0.35% slower than the recording, and 36 s are added to the
    /// session clock for the start.
    /// </summary>
    private const double BeforeLoopPace = 0.0035;
    private const double OpeningSecondsBeforeLoop = 36.0;
    /// <summary>
    /// Numeric codes written to SessionState and CarLeftRight.
    /// </summary>
    private const int SessionStateRacing = 4;
    private const int SessionStateCheckered = 5;
    private const int SpotterClear = 1;
    private const int SpotterCarLeft = 2;
    private const int SpotterCarRight = 3;

    /// <summary>
    /// Fractional lap-time change against the recorded lap, one entry per loop lap. Loop lap 8 at
    /// +0.012 runs 1.2% long, for example 86.02 s from an 85 s recording. Speed and RPM are divided
    /// by the same factor.
    /// </summary>
    private static readonly double[] LapPace = [0.0021, -0.0008, 0.0046, 0.0012, -0.0015, 0.0009, 0.0018, -0.0004, 0.012, 0.0031, 0.0016, 0.0024];
    /// <summary>
    /// Each window is (loop lap, from, until) on lap distance and is half-open, as InWindow checks
    /// it.
    /// </summary>
    private static readonly (int Lap, double From, double Until)[] DebrisWindows = [(FlagLapDebris, 0.47, 0.60)];
    private static readonly (int Lap, double From, double Until)[] YellowWindows = [(FlagLapYellow, 0.36, 0.58)];
    private static readonly (int Lap, double From, double Until)[] GreenWindows = [(FlagLapYellow, 0.58, 0.62)];
    private static readonly (int Lap, double From, double Until)[] FurledWindows = [(FlagLapFurled, 0.82, 0.90)];
    private static readonly (int Lap, double From, double Until)[] BlackWindows = [(FlagLapBlack, 0.12, 0.18)];
    /// <summary>
    /// White and checkered share the last loop lap (index 11). The checkered window runs to 1.01 so
    /// that it reaches the line, because lap distance stays below 1.
    /// </summary>
    private static readonly (int Lap, double From, double Until)[] WhiteWindows = [(FlagLapFurled + 6, 0.0, 0.97)];
    private static readonly (int Lap, double From, double Until)[] CheckeredWindows = [(FlagLapFurled + 6, 0.97, 1.01)];

    private readonly PreviewLap _lap;
    private readonly double _recordedLapSeconds;
    private readonly double _trackMeters;
    /// <summary>
    /// Recorded times in seconds at the ends of sectors 1, 2 and 3; the last one is the full
    /// recorded lap.
    /// </summary>
    private readonly double[] _recordedSectorEnds;
    /// <summary>
    /// Sector durations of the lap the recording's delta channel compares against, found by
    /// subtracting that delta at each boundary.
    /// </summary>
    private readonly double[] _referenceSectors;
    /// <summary>
    /// Sector times shown as the previous lap's while the player is on loop lap 0.
    /// </summary>
    private readonly double[] _beforeLoopSectors;
    private readonly double _fuelPerLap;
    /// <summary>
    /// Fuel at loop time zero; At subtracts one lap's use per completed loop lap plus the use so
    /// far on the current lap.
    /// </summary>
    private readonly double _fuelAtLoopStart;
    /// <summary>
    /// Session clock value at loop time zero; At adds the loop time to it.
    /// </summary>
    private readonly double _sessionTimeAtLoopStart;
    /// <summary>
    /// Loop time of the contact; hit flags in At compare the current loop time against it.
    /// </summary>
    private readonly double _contactTime;
    private readonly double _prototypeLapSeconds;
    private readonly double _backmarkerLapSeconds;
    /// <summary>
    /// Car 1's progress at loop start and its recorded seconds of progress per loop second. Both
    /// use the same scale as playerPhase in BuildField.
    /// </summary>
    private readonly double _backmarkerPhase;
    private readonly double _backmarkerRate;
    /// <summary>
    /// Loop time at which car 1 enters the pit lane, and the lap distance of that entry as whole
    /// laps plus a fraction.
    /// </summary>
    private readonly double _backmarkerPitStart;
    private readonly double _backmarkerPitStartDistance;
    /// <summary>
    /// _lapStart[i] is the loop time at which loop lap i begins. The extra entry holds the loop
    /// length, so _lapStart[i + 1] is valid for every i below LoopLaps.
    /// </summary>
    private readonly double[] _lapStart = new double[LoopLaps + 1];
    private readonly double[] _lapSeconds = new double[LoopLaps];
    /// <summary>
    /// These three arrays are indexed by loop lap. They hold the best lap time, the loop lap that
    /// set it (-1 for the recording) and the best sector times as they stood when that lap began,
    /// so a lap is never compared against itself.
    /// </summary>
    private readonly double[] _bestBefore = new double[LoopLaps];
    private readonly int[] _bestLapBefore = new int[LoopLaps];
    private readonly double[][] _bestSectorsBefore = new double[LoopLaps][];
    /// <summary>
    /// Wear per lap for each corner, in FL, FR, RL, RR order.
    /// </summary>
    private readonly double[] _tireWearRate = new double[4];

    public RecordedRacePreview(PreviewLap lap)
    {
        _lap = lap ?? throw new ArgumentNullException(nameof(lap));
        _recordedLapSeconds = lap.LapSeconds;
        // Track length in meters; BuildField uses it to turn a lap-fraction gap into a relative
        // distance.
        _trackMeters = lap.Value("TrackLengthKm") * 1000.0;
        // Builds each loop lap's length from LapPace and keeps the running start times. The
        // LapPace entries sum to +0.027, so the loop lasts 12.027 recorded laps, which is 1022.3 s
        // from an 85 s recording.
        for (var i = 0; i < LoopLaps; i++)
        {
            _lapSeconds[i] = _recordedLapSeconds * (1 + LapPace[i]);
            _lapStart[i + 1] = _lapStart[i] + _lapSeconds[i];
        }
        LoopDuration = TimeSpan.FromSeconds(_lapStart[LoopLaps]);

        // Sector ends come from SampleAt, so they fall on sample times rather than exactly at 0.33
        // and 0.66 of the lap.
        _recordedSectorEnds = [
            RecordedTimeAt(FirstSectorEnd),
            RecordedTimeAt(SecondSectorEnd),
            _recordedLapSeconds];
        var bestLapSeconds = lap.Value("BestLapSeconds");
        // Subtracting the recorded delta at a time gives when the compared-against lap passed the
        // same point. For example, 28.4 s with a delta of +0.3 gives 28.1 s.
        var referenceSectorEnds = _recordedSectorEnds[0] - RecordedDeltaAt(_recordedSectorEnds[0]);
        var referenceLapSeconds = _recordedSectorEnds[1] - RecordedDeltaAt(_recordedSectorEnds[1]);
        // The third reference sector is whatever remains of BestLapSeconds after the second
        // boundary, so the three sectors add up to BestLapSeconds.
        _referenceSectors = [
            referenceSectorEnds,
            referenceLapSeconds - referenceSectorEnds,
            bestLapSeconds - referenceLapSeconds];
        _beforeLoopSectors = SectorsAtPace(BeforeLoopPace);

        // A -1 here means "the best lap comes from the recording": sector and delta times
        // fall back to the recording and the delta to best channel's own drift.
        var bestSeconds = bestLapSeconds;
        var bestLap = -1;
        // The clone keeps _referenceSectors intact while the loop below lowers bestSectors in
        // place. Each _bestSectorsBefore entry takes its own snapshot for the same reason.
        var bestSectors = (double[])_referenceSectors.Clone();
        for (var i = 0; i < LoopLaps; i++)
        {
            _bestBefore[i] = bestSeconds;
            _bestLapBefore[i] = bestLap;
            _bestSectorsBefore[i] = (double[])bestSectors.Clone();
            var sectors = SectorsAtPace(LapPace[i]);
            for (var s = 0; s < sectors.Length; s++)
                bestSectors[s] = Math.Min(bestSectors[s], sectors[s]);
            // The strict comparison keeps the earlier lap on a tie. A loop lap replaces the
            // recording's best only when it beats BestLapSeconds.
            if (_lapSeconds[i] < bestSeconds)
            {
                bestSeconds = _lapSeconds[i];
                bestLap = i;
            }
        }

        var fuelUsed = lap[PreviewLapChannel.FuelUsed];
        // Fuel per lap is the last fuel-used sample plus one more sample step, which extrapolates
        // to the line. Last two samples of 2.69 and 2.70 give 2.71.
        _fuelPerLap = fuelUsed[^1] + (fuelUsed[^1] - fuelUsed[^2]);
        // Starting fuel is MeatballSeconds (12) times fuel per lap plus the finish margin. At
        // subtracts one lap's worth per loop lap, so 0.6 remains when the twelfth lap ends.
        _fuelAtLoopStart = MeatballSeconds * _fuelPerLap + FuelMarginAtFinish;
        // Nineteen laps at the before-loop pace plus the opening. An 85 s recording gives 19 × 85
        // × 1.0035 + 36 ≈ 1656.7 s.
        _sessionTimeAtLoopStart = (FirstLap - 1) * _recordedLapSeconds * (1 + BeforeLoopPace) + OpeningSecondsBeforeLoop;
        // The contact comes at the recorded time of ContactAt, stretched by loop lap 8's pace and
        // offset by that lap's start time.
        _contactTime = _lapStart[ContactLap] + RecordedTimeAt(ContactAt) * (1 + LapPace[ContactLap]);
        // Prototypes gain one lap over the loop in BuildField, so their reported lap time is the
        // loop length split 13 ways.
        _prototypeLapSeconds = _lapStart[LoopLaps] / 13.0;
        _backmarkerLapSeconds = _lapStart[LoopLaps] / BackmarkerLapsPerLoop;
        // Car 1 starts where BuildField would put a car whose Lead equals that of the last
        // opponent entry.
        _backmarkerPhase = (FirstLap - 1 + PreviewRaceField.Opponents[^1].Lead) * _recordedLapSeconds;
        // With the +0.027 LapPace sum this rate is 11.4 / 12.027 ≈ 0.948, whatever the length of
        // the recording.
        _backmarkerRate = _recordedLapSeconds / _backmarkerLapSeconds;
        (_backmarkerPitStart, _backmarkerPitStartDistance) = FindBackmarkerPitEntry();
        // The recorded values are remaining tread fractions, so one minus each value is the wear
        // so far.
        var recordedWear = new[]
        {
            1 - lap.Value("TireWearFrontLeft"),
            1 - lap.Value("TireWearFrontRight"),
            1 - lap.Value("TireWearRearLeft"),
            1 - lap.Value("TireWearRearRight")
        };
        var averageWear = (recordedWear[0] + recordedWear[1] + recordedWear[2] + recordedWear[3]) / 4.0;
        for (var axle = 0; axle < 4; axle++)
            _tireWearRate[axle] = averageWear > 0 ? TireWearPerLap * recordedWear[axle] / averageWear : TireWearPerLap;
    }

    public TimeSpan LoopDuration { get; }
    public PreviewLap Lap => _lap;

    /// <summary>
    /// Throws InvalidDataException when the resource is absent. The stream is disposed when this
    /// method returns.
    /// </summary>
    public static RecordedRacePreview LoadBundled()
    {
        using var stream = typeof(RecordedRacePreview).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException($"The app has no {ResourceName} resource.");
        return new RecordedRacePreview(PreviewLap.Read(stream));
    }

    /// <summary>
    /// Builds the whole telemetry frame for one moment of playback. Elapsed time of any size or
    /// sign is folded into the loop, so playback repeats every LoopDuration. Every value comes from
    /// the loop time u and the matching recording sample.
    /// </summary>
    public TelemetryData At(TimeSpan elapsed)
    {
        var loop = _lapStart[LoopLaps];
        // Negative elapsed times wrap as well: -5 s on a 1022.3 s loop gives u = 1017.3.
        var u = PositiveModulo(elapsed.TotalSeconds, loop);
        var simLap = 0;
        while (simLap < PrototypePitStopLap && u >= _lapStart[simLap + 1]) simLap++;

        var pace = 1 + LapPace[simLap];
        var phase = u - _lapStart[simLap];
        // Maps time into the loop lap back to recording time by undoing the lap's pace. The clamp
        // keeps the read inside the recording.
        var recorded = Math.Min(phase / pace, _recordedLapSeconds);
        // The sample index is fractional: 42.51 s at 60 samples per second reads between samples
        // 2550 and 2551 with a blend of 0.6.
        var sample = new Sample(_lap, recorded * _lap.SampleRate);
        var pct = sample.LapDistance;
        var loopFraction = u / loop;
        var sessionTime = _sessionTimeAtLoopStart + u;
        var lapNumber = FirstLap + simLap;
        var best = _bestBefore[simLap];
        // While the recording's best lap still stands, the delta builds on the recording's
        // own delta to best.
        var deltaToBest = _bestLapBefore[simLap] < 0
            ? LapPace[simLap] * recorded + sample[PreviewLapChannel.DeltaToBest]
            : (LapPace[simLap] - LapPace[_bestLapBefore[simLap]]) * recorded;
        // The last lap on loop lap 0 is the before-loop lap; after that it is the previous loop
        // lap's length.
        var lastLap = simLap == 0 ? _recordedLapSeconds * (1 + BeforeLoopPace) : _lapSeconds[simLap - 1];
        var sectors = simLap == 0 ? _beforeLoopSectors : SectorsAtPace(LapPace[simLap - 1]);
        var sectorsNow = SectorsAtPace(LapPace[simLap]);
        var sectorsBest = _bestSectorsBefore[simLap];

        // The fuel-per-lap estimate settles toward the measured value; fuel left, laps of fuel and
        // fuel needed to finish all use this estimate.
        var fuelPerLap = _fuelPerLap + FuelEstimateOverRead * Math.Max(0, 1 - simLap / FuelEstimateSettleLaps);
        // Fuel is starting fuel minus whole loop laps and the fuel used so far on this lap. Rising
        // makes the in-lap use reach exactly _fuelPerLap at the line, so the level carries on
        // without a jump into the next lap.
        var fuel = _fuelAtLoopStart - simLap * _fuelPerLap - sample.Rising(PreviewLapChannel.FuelUsed, _fuelPerLap);
        // Counts the laps still to run in the loop, including the rest of this lap: 7.5 halfway
        // through loop lap 4.
        var lapsRemaining = LoopLaps - simLap - pct;
        var fuelToFinish = lapsRemaining * fuelPerLap;
        var fuelDelta = fuel - fuelToFinish;
        var fuelLapsRemaining = fuel / fuelPerLap;
        var lowFuel = fuelLapsRemaining < LowFuelLaps;

        // Laps on the current tires. Race lap 20 at half distance gives 20 - 1 - 10 + 0.5 = 9.5,
        // and at a rate of 0.004 the wear reads 0.962.
        var tireAge = lapNumber - 1 - PitStopLap + pct;
        var wear = new double[4];
        for (var axle = 0; axle < 4; axle++)
            wear[axle] = 1 - _tireWearRate[axle] * tireAge;
        var wornest = Math.Min(Math.Min(wear[0], wear[1]), Math.Min(wear[2], wear[3]));
        var fastestWear = Math.Max(Math.Max(_tireWearRate[0], _tireWearRate[1]), Math.Max(_tireWearRate[2], _tireWearRate[3]));
        // Pairs the most worn corner with the fastest-wearing rate. For example, 0.95 and 0.0045
        // give (0.95 - 0.6) / 0.0045 ≈ 77.8 laps.
        var tireLapsRemaining = (wornest - TireCliff) / fastestWear;

        var hit = u >= _contactTime;
        var hitAge = u - _contactTime;
        // The coolant rise ramps linearly from 0 at the contact to 18 at the loop's end. It drops
        // back to the recorded value when the loop wraps.
        var coolantRise = hit ? ContactCoolantRise * Math.Clamp(hitAge / (loop - _contactTime), 0, 1) : 0;
        var coolant = sample[PreviewLapChannel.WaterTemp] + coolantRise;

        // Flag windows test the loop lap and lap distance, so each flag appears at the same point
        // on every pass of the loop.
        var flagYellow = InWindow(YellowWindows, simLap, pct);
        var checkered = InWindow(CheckeredWindows, simLap, pct);
        var white = InWindow(WhiteWindows, simLap, pct) && !checkered;
        var green = InWindow(GreenWindows, simLap, pct);
        // Flag priority for the field: checkered first, then yellow, then white, with green
        // otherwise.
        var fieldFlag = checkered ? CompetitorFlagState.Checkered
            : flagYellow ? CompetitorFlagState.Yellow
            : white ? CompetitorFlagState.White
            : CompetitorFlagState.Green;

        // BuildField places and ranks the field. Its player position, gaps, blue flag, spotter
        // call and headlight flash all feed the frame below.
        var field = BuildField(u, loopFraction, simLap, pct, recorded, sample, best, lastLap, sectors, sectorsBest, fieldFlag);
        // Sector 1 and 2 times switch from the previous lap's to this lap's once each boundary is
        // crossed, while sector 3 keeps the previous lap's time. Repair times, the extra incidents
        // and the extra coolant stay from the contact until the loop restarts. The orange flag
        // lasts only MeatballSeconds.
        var data = new TelemetryData
        {
            IsNull = false,
            DrivingState = TelemetryDrivingState.Driving,
            SimId = "IRacing",
            SimBuild = _lap.TextValue("SimBuild"),
            CarName = _lap.TextValue("CarName"),
            CarNameShort = _lap.TextValue("CarNameShort"),
            CarPath = _lap.TextValue("CarPath"),
            TrackId = _lap.TextValue("TrackName"),
            TrackLengthKm = (float)_lap.Value("TrackLengthKm"),
            BopSpec = FormattableString.Invariant($"f{_lap.Value("FuelCapacity"):0}"),

            SessionType = "Race",
            SessionState = checkered ? SessionStateCheckered : SessionStateRacing,
            Speed = (float)(sample[PreviewLapChannel.Speed] / pace),
            SpeedUnitOfMeasurement = "kph",
            Gear = (int)Math.Round(sample.Discrete(PreviewLapChannel.Gear)),
            Rpm = (float)(sample[PreviewLapChannel.Rpm] / pace),
            MaxRpm = (float)_lap.Value("ShiftLightBlinkRpm"),
            ThrottlePercentage = (float)sample[PreviewLapChannel.Throttle],
            BrakePercentage = (float)sample[PreviewLapChannel.Brake],
            ClutchPercentage = (float)sample[PreviewLapChannel.Clutch],
            SteeringAngle = (float)sample[PreviewLapChannel.Steering],
            LateralAccel = -(float)sample[PreviewLapChannel.LateralG],
            LongitudinalAccel = (float)sample[PreviewLapChannel.LongitudinalG],
            VerticalAccel = (float)sample[PreviewLapChannel.VerticalG],
            YawRate = -(float)sample[PreviewLapChannel.YawRate],
            RollRate = (float)sample[PreviewLapChannel.RollRate],
            PitchRate = -(float)sample[PreviewLapChannel.PitchRate],
            RollAngle = (float)sample[PreviewLapChannel.Roll],
            PitchAngle = -(float)sample[PreviewLapChannel.Pitch],
            CollisionForce = hit && hitAge < CollisionSeconds ? (float)(CollisionForce * (1 - hitAge / CollisionSeconds)) : 0,
            IsWheelLocked = sample.Discrete(PreviewLapChannel.WheelLocked) > 0.5,
            IsWheelSpinning = sample.Discrete(PreviewLapChannel.WheelSpinning) > 0.5,

            SessionTime = TimeSpan.FromSeconds(sessionTime),
            ElapsedTime = TimeSpan.FromSeconds(sessionTime),
            SessionTimeDelta = TimeSpan.FromSeconds(1 / _lap.SampleRate),
            ElapsedTimeDelta = TimeSpan.FromSeconds(1 / _lap.SampleRate),
            SessionDuration = (float)SessionLimitSeconds,
            SessionTimeRemaining = (float)(SessionLimitSeconds - sessionTime),
            SessionLapsRemaining = PrototypePitStopLap - simLap,
            IsOnTrack = true,
            Position = field.PlayerPosition,
            TotalCars = PreviewRaceField.Opponents.Length + 1,
            ClassPosition = field.PlayerClassPosition,
            TotalCarsInClass = field.PlayerClassCount,
            PlayerCarId = 7,
            CurrentLap = lapNumber,
            TotalLaps = RaceLaps,
            EstimatedLapsRemaining = PrototypePitStopLap - simLap,
            StintLapCount = lapNumber - 1 - PitStopLap,
            LapDistancePercent = (float)pct,
            CurrentLapTime = TimeSpan.FromSeconds(phase),
            LastLapTime = TimeSpan.FromSeconds(lastLap),
            BestLapTime = TimeSpan.FromSeconds(best),
            DeltaToBest = TimeSpan.FromSeconds(deltaToBest),
            EstimatedLapTime = TimeSpan.FromSeconds(best + deltaToBest),
            IsCleanLap = !(simLap == ContactLap && hit),
            SectorCount = 3,
            CurrentSector = SectorOf(pct),
            SectorTime1 = TimeSpan.FromSeconds(pct >= FirstSectorEnd ? sectorsNow[0] : sectors[0]),
            SectorTime2 = TimeSpan.FromSeconds(pct >= SecondSectorEnd ? sectorsNow[1] : sectors[1]),
            SectorTime3 = TimeSpan.FromSeconds(sectors[2]),
            BestSectorTime1 = TimeSpan.FromSeconds(sectorsBest[0]),
            BestSectorTime2 = TimeSpan.FromSeconds(sectorsBest[1]),
            BestSectorTime3 = TimeSpan.FromSeconds(sectorsBest[2]),
            SectorTimes = [TimeSpan.FromSeconds(pct >= FirstSectorEnd ? sectorsNow[0] : sectors[0]),
                TimeSpan.FromSeconds(pct >= SecondSectorEnd ? sectorsNow[1] : sectors[1]),
                TimeSpan.FromSeconds(sectors[2])],
            BestSectorTimes = [TimeSpan.FromSeconds(sectorsBest[0]), TimeSpan.FromSeconds(sectorsBest[1]), TimeSpan.FromSeconds(sectorsBest[2])],

            GapAhead = TimeSpan.FromSeconds(field.GapAhead),
            GapBehind = TimeSpan.FromSeconds(field.GapBehind),
            AheadDriverName = field.AheadName,
            BehindDriverName = field.BehindName,
            GapToLeader = (float)field.GapToLeader,
            LeaderCarId = field.Leader.CarId,
            LeaderCurrentLap = field.Leader.CurrentLap,
            LeaderLapDistancePercent = field.Leader.LapDistancePercent,
            LeaderBestLapTime = TimeSpan.FromSeconds(field.Leader.BestLapTime),
            LeaderLastLapTime = TimeSpan.FromSeconds(field.Leader.LastLapTime),
            Competitors = field.Competitors,

            CarLeftRight = field.Spotter,
            SpotterCarLeft = field.Spotter == SpotterCarLeft,
            SpotterCarRight = field.Spotter == SpotterCarRight,
            HeadlightsOn = field.FlashHeadlights,

            FuelLevel = (float)fuel,
            FuelCapacity = (float)_lap.Value("FuelCapacity"),
            FuelMult = 1,
            TireMult = 1,
            FuelPerLap = (float)fuelPerLap,
            FuelUsedLastLap = (float)_fuelPerLap,
            FuelLapsRemaining = (float)fuelLapsRemaining,
            FuelToFinish = (float)fuelToFinish,
            FuelDelta = (float)fuelDelta,
            FuelToAdd = (float)Math.Max(0, -fuelDelta),
            PitStopsNeeded = fuelDelta < 0 ? 1 : 0,
            PitStopRequired = fuelDelta < 0,
            PitWindowOpen = simLap < PitWindowClosesLap,
            InPitWindow = simLap < PitWindowClosesLap,
            PitStopCount = 1,
            PitSpeedLimit = (float)_lap.Value("PitSpeedLimit"),
            LowFuelWarning = lowFuel,
            FuelConsumable = new ConsumableState(
                ConsumableKind.Fuel,
                Level: (float)fuel,
                Capacity: (float)_lap.Value("FuelCapacity"),
                PerLapUsage: (float)fuelPerLap,
                PerLapStdDev: 0,
                LapsRemaining: (float)fuelLapsRemaining,
                Reserve: (float)FuelReserve,
                NeededToTarget: (float)Math.Max(0, -fuelDelta),
                LowWarning: lowFuel,
                Constrained: true),
            TireConsumable = new ConsumableState(
                ConsumableKind.Tire,
                Level: (float)(wornest * 100),
                Capacity: 100,
                PerLapUsage: (float)(fastestWear * 100),
                PerLapStdDev: 0,
                LapsRemaining: (float)tireLapsRemaining,
                Reserve: (float)(TireCliff * 100),
                NeededToTarget: (float)(lapsRemaining * fastestWear * 100),
                LowWarning: false,
                Constrained: false),
            TireLifeRemaining = (float)wornest,
            TireLapsRemaining = (float)tireLapsRemaining,
            WaterTemp = (float)coolant,
            OilTemp = (float)sample[PreviewLapChannel.OilTemp],
            OilPressure = (float)sample[PreviewLapChannel.OilPressure],
            ManifoldPressure = (float)sample[PreviewLapChannel.ManifoldPressure],
            Voltage = (float)sample[PreviewLapChannel.Voltage],
            EngineWarning = coolant >= CoolantWarning,
            EngineRunning = true,
            IgnitionOn = true,

            TireCompound = _lap.TextValue("TireCompound"),
            TireTempFrontLeft = (float)sample[PreviewLapChannel.TireTempFrontLeft],
            TireTempFrontRight = (float)sample[PreviewLapChannel.TireTempFrontRight],
            TireTempRearLeft = (float)sample[PreviewLapChannel.TireTempRearLeft],
            TireTempRearRight = (float)sample[PreviewLapChannel.TireTempRearRight],
            TirePressureFrontLeft = (float)sample[PreviewLapChannel.TirePressureFrontLeft],
            TirePressureFrontRight = (float)sample[PreviewLapChannel.TirePressureFrontRight],
            TirePressureRearLeft = (float)sample[PreviewLapChannel.TirePressureRearLeft],
            TirePressureRearRight = (float)sample[PreviewLapChannel.TirePressureRearRight],
            TireWearFrontLeft = (float)wear[0],
            TireWearFrontRight = (float)wear[1],
            TireWearRearLeft = (float)wear[2],
            TireWearRearRight = (float)wear[3],
            TireSlipAngleFrontLeft = (float)sample[PreviewLapChannel.SlipAngleFrontLeft],
            TireSlipAngleFrontRight = (float)sample[PreviewLapChannel.SlipAngleFrontRight],
            TireSlipAngleRearLeft = (float)sample[PreviewLapChannel.SlipAngleRearLeft],
            TireSlipAngleRearRight = (float)sample[PreviewLapChannel.SlipAngleRearRight],
            FrontGrip = (float)Grip(sample[PreviewLapChannel.TireTempFrontLeft], sample[PreviewLapChannel.TireTempFrontRight], Math.Min(wear[0], wear[1])),
            RearGrip = (float)Grip(sample[PreviewLapChannel.TireTempRearLeft], sample[PreviewLapChannel.TireTempRearRight], Math.Min(wear[2], wear[3])),
            BrakeTempFrontLeft = (float)sample[PreviewLapChannel.BrakeTempFrontLeft],
            BrakeTempFrontRight = (float)sample[PreviewLapChannel.BrakeTempFrontRight],
            BrakeTempRearLeft = (float)sample[PreviewLapChannel.BrakeTempRearLeft],
            BrakeTempRearRight = (float)sample[PreviewLapChannel.BrakeTempRearRight],
            BrakePressureFrontLeft = (float)sample[PreviewLapChannel.BrakePressureFrontLeft],
            BrakePressureFrontRight = (float)sample[PreviewLapChannel.BrakePressureFrontRight],
            BrakePressureRearLeft = (float)sample[PreviewLapChannel.BrakePressureRearLeft],
            BrakePressureRearRight = (float)sample[PreviewLapChannel.BrakePressureRearRight],
            SuspensionTravelFrontLeft = (float)sample[PreviewLapChannel.SuspensionFrontLeft],
            SuspensionTravelFrontRight = (float)sample[PreviewLapChannel.SuspensionFrontRight],
            SuspensionTravelRearLeft = (float)sample[PreviewLapChannel.SuspensionRearLeft],
            SuspensionTravelRearRight = (float)sample[PreviewLapChannel.SuspensionRearRight],
            BrakeBias = (float)_lap.Value("BrakeBias"),
            AbsLevel = (int)_lap.Value("AbsLevel"),
            AbsActive = sample.Discrete(PreviewLapChannel.AbsActive) > 0.5,
            TractionControlLevel = (int)_lap.Value("TractionControlLevel"),
            TractionControlLevel3 = (int)_lap.Value("TractionControlToggle"),
            TractionControlActive = sample.Discrete(PreviewLapChannel.TractionControlActive) > 0.5,
            EngineMap = EngineMap,

            IncidentCount = IncidentsBeforeContact + (hit ? IncidentsForContact : 0),
            IncidentLimit = IncidentLimit,
            OptionalRepairTimeRemaining = hit ? (float)OptionalRepairSeconds : 0,
            OptionalRepairTimeTotal = hit ? (float)OptionalRepairSeconds : 0,
            RequiredRepairTimeRemaining = hit ? (float)RequiredRepairSeconds : 0,
            RequiredRepairTimeTotal = hit ? (float)RequiredRepairSeconds : 0,

            FlagGreen = green,
            FlagYellow = flagYellow,
            YellowFlagSector = flagYellow ? SectorOf(pct) : 0,
            FlagBlue = field.BlueFlag,
            FlagWhite = white,
            FlagCheckered = checkered,
            FlagBlack = InWindow(BlackWindows, simLap, pct),
            FlagFurled = InWindow(FurledWindows, simLap, pct),
            FlagDebris = InWindow(DebrisWindows, simLap, pct),
            FlagOrange = hit && hitAge < MeatballSeconds,

            TrackTemp = (float)_lap.Value("TrackTemp"),
            AirTemp = (float)_lap.Value("AirTemp"),
            Humidity = (float)_lap.Value("Humidity"),
            WindSpeed = (float)_lap.Value("WindSpeed"),
            WindDirection = (float)_lap.Value("WindDirection"),
            CloudCover = (float)(_lap.Value("Skies") / 3.0),
            TrackState = (int)_lap.Value("TrackWetness"),
            TrackGripLevel = (float)TrackGrip,
            TimeOfDay = (float)(_lap.Value("TimeOfDay") + u)
        };

        return data;
    }

    /// <summary>
    /// Returns true when a window lies on this loop lap and pct falls in [from, until).
    /// </summary>
    private static bool InWindow((int Lap, double From, double Until)[] windows, int lap, double pct)
    {
        foreach (var (windowLap, from, until) in windows)
            if (windowLap == lap && pct >= from && pct < until) return true;
        return false;
    }

    /// <summary>
    /// Maps a lap fraction to sector 1, 2 or 3; a fraction of exactly 0.33 already counts as sector
    /// 2.
    /// </summary>
    private static int SectorOf(double pct) => pct < FirstSectorEnd ? 1 : pct < SecondSectorEnd ? 2 : 3;

    /// <summary>
    /// Grip in percent: 100, minus 0.35 for each degree the axle's mean tire temperature sits away
    /// from 88, minus 60 per unit of wear, held between 70 and 100. Temperatures of 90 and 94 with
    /// wear at 0.96 give 100 - 1.4 - 2.4 = 96.2.
    /// </summary>
    private static double Grip(double left, double right, double wear)
    {
        var temp = (left + right) / 2;
        return Math.Clamp(100 - 0.35 * Math.Abs(temp - 88) - (1 - wear) * 60, 70, 100);
    }

    /// <summary>
    /// The C# % operator keeps the sign of the dividend, so a negative remainder is raised by one
    /// modulus.
    /// </summary>
    private static double PositiveModulo(double value, double modulus)
    {
        var result = value % modulus;
        return result < 0 ? result + modulus : result;
    }

    /// <summary>
    /// Gives the fractional part in [0, 1), negatives included: -0.25 gives 0.75.
    /// </summary>
    private static double Frac(double value) => value - Math.Floor(value);

    /// <summary>
    /// Gives the signed offset to the nearest whole lap, within [-0.5, 0.5]. A car 11.9 laps ahead
    /// counts as 0.1 lap behind on track.
    /// </summary>
    private static double Wrap(double laps) => laps - Math.Round(laps);

    /// <summary>
    /// Gives a fixed per-car, per-lap variation in [-1, 1] for rival lap times; the same car and
    /// lap give the same value on every call.
    /// </summary>
    private static double Wave(int carId, int lap) => Math.Sin(lap * 2.3 + carId * 1.7);

    /// <summary>
    /// Scales each recorded sector duration by 1 + pace.
    /// </summary>
    private double[] SectorsAtPace(double pace) =>
    [
        _recordedSectorEnds[0] * (1 + pace),
        (_recordedSectorEnds[1] - _recordedSectorEnds[0]) * (1 + pace),
        (_recordedSectorEnds[2] - _recordedSectorEnds[1]) * (1 + pace)
    ];

    /// <summary>
    /// Returns the recording time of the last sample at or before the given lap fraction, so the
    /// result falls on the sample interval.
    /// </summary>
    private double RecordedTimeAt(double pct) => SampleAt(pct) / _lap.SampleRate;

    /// <summary>
    /// Reads the interpolated delta-to-best channel at a recording time given in seconds.
    /// </summary>
    private double RecordedDeltaAt(double seconds) =>
        new Sample(_lap, seconds * _lap.SampleRate)[PreviewLapChannel.DeltaToBest];

    /// <summary>
    /// Binary search for the last sample whose lap distance is at or below pct, which assumes the
    /// channel ascends. Returns 0 when even the first sample lies above pct.
    /// </summary>
    private int SampleAt(double pct)
    {
        var distance = _lap[PreviewLapChannel.LapDistance];
        var low = 0;
        var high = distance.Length - 1;
        while (low < high)
        {
            // Rounding the midpoint up means low = middle always moves forward, so the loop ends.
            var middle = (low + high + 1) / 2;
            if (distance[middle] <= pct) low = middle;
            else high = middle - 1;
        }
        return low;
    }

    /// <summary>
    /// Turns progress in recorded seconds, possibly many laps long, into whole laps plus the
    /// distance fraction at the matching recording time. With an 85 s lap, 200 s gives lap 2 plus
    /// the distance at 30 s.
    /// </summary>
    private double PhaseToDistance(double phase)
    {
        var lap = Math.Floor(phase / _recordedLapSeconds);
        var within = phase - lap * _recordedLapSeconds;
        return lap + new Sample(_lap, within * _lap.SampleRate).LapDistance;
    }

    /// <summary>
    /// Reverses PhaseToDistance down to the nearest earlier sample: whole laps in recorded seconds
    /// plus the recorded time at the leftover fraction.
    /// </summary>
    private double DistanceToPhase(double distance)
    {
        var lap = Math.Floor(distance);
        return lap * _recordedLapSeconds + RecordedTimeAt(distance - lap);
    }

    /// <summary>
    /// Takes car 1's distance halfway through the loop and sets its pit entry at 97% of that lap.
    /// It then solves phase = start + u × rate to find the loop time u at which car 1 reaches that
    /// point.
    /// </summary>
    private (double Phase, double Distance) FindBackmarkerPitEntry()
    {
        var entry = Math.Floor(PhaseToDistance(_backmarkerPhase + 0.5 * _lapStart[LoopLaps] * _backmarkerRate)) + PitEntryAt;
        return ((DistanceToPhase(entry) - _backmarkerPhase) / _backmarkerRate, entry);
    }

    /// <summary>
    /// Works in three stages by loop time: running at its rate, then inside the pit lane or box,
    /// then running again from the lane exit.
    /// </summary>
    private Runner Backmarker(double u)
    {
        // The exit comes after both lane halves and the box stop: 8.75 + 18 + 8.75 = 35.5 s after
        // entry.
        var exitAt = _backmarkerPitStart + 2 * PitLaneSeconds + PitBoxSeconds;
        if (u < _backmarkerPitStart)
        {
            var phase = _backmarkerPhase + u * _backmarkerRate;
            return new Runner(phase, PhaseToDistance(phase), _backmarkerRate, CompetitorPitState.OnTrack, false, 1);
        }

        var since = u - _backmarkerPitStart;
        if (u < exitAt)
        {
            // Gives the lap distance covered inside the lane: half of PitLaneLaps over the first
            // 8.75 s, nothing while boxed, and the other half over the last 8.75 s.
            static double Progress(double seconds)
            {
                const double Lane = PitLaneLaps / 2;
                if (seconds < PitLaneSeconds) return Lane * seconds / PitLaneSeconds;
                if (seconds < PitLaneSeconds + PitBoxSeconds) return Lane;
                return Lane + Lane * (seconds - PitLaneSeconds - PitBoxSeconds) / PitLaneSeconds;
            }

            var state = since < PitLaneSeconds ? CompetitorPitState.InPitLane
                : since < PitLaneSeconds + PitBoxSeconds ? CompetitorPitState.InPitBox
                : CompetitorPitState.InPitLane;
            var throughLane = _backmarkerPitStartDistance + Progress(since);
            // While the car is in the lane its Rate is 0, and its stop count goes from 1 to 2 when
            // it leaves the box.
            return new Runner(
                DistanceToPhase(throughLane), throughLane, 0,
                state, false, state == CompetitorPitState.InPitBox || since < PitLaneSeconds ? 1 : 2);
        }

        // Car 1 rejoins 0.09 laps past its entry, which from x.97 lands 0.06 into the next lap.
        // OnOutLap stays set until it crosses the line again.
        var rejoin = _backmarkerPitStartDistance + PitLaneLaps;
        var rejoined = DistanceToPhase(rejoin) + (u - exitAt) * _backmarkerRate;
        var rejoinDistance = PhaseToDistance(rejoined);
        return new Runner(rejoined, rejoinDistance, _backmarkerRate, CompetitorPitState.OnTrack, Math.Floor(rejoinDistance) == Math.Floor(rejoin), 2);
    }

    /// <summary>
    /// Places the player and each opponent by phase, ranks them by distance and fills the
    /// competitor entries in ranking order. A second pass then adds the gaps to the overall and
    /// class leaders, once those leaders are known.
    /// </summary>
    private Field BuildField(double u, double loopFraction, int lap, double pct, double recorded,
        Sample sample, double best, double last, double[] lastSectors, double[] bestSectors, CompetitorFlagState fieldFlag)
    {
        var opponents = PreviewRaceField.Opponents;
        var cars = opponents.Length + 1;
        // The player's rate in recorded seconds per loop second, the inverse of the lap's pace
        // factor.
        var pace = 1 / (1 + LapPace[lap]);
        // The player's progress since the race start in recorded seconds. Rival phases and gaps
        // are measured on this same scale.
        var playerPhase = (FirstLap - 1 + lap) * _recordedLapSeconds + recorded;
        var playerDistance = (FirstLap - 1 + lap) + pct;
        // The extra recorded seconds per loop second that prototypes get from the loopFraction
        // term, which adds one lap over the loop.
        var loopRate = _recordedLapSeconds / _lapStart[LoopLaps];

        // The roster keeps each opponent at its own index and leaves the last slot null for the
        // player; the null is how isPlayer is detected later.
        var roster = new PreviewOpponent[cars];
        var before = new Runner[cars];
        for (var i = 0; i < opponents.Length; i++)
        {
            var opponent = opponents[i];
            roster[i] = opponent;
            // Car 1 follows its own path with the pit stop. The other cars sit at a fixed Lead
            // plus Drift from the player.
            if (opponent.CarId == 1)
                before[i] = Backmarker(u);
            else
            {
                var phase = playerPhase + (opponent.Lead + opponent.Drift(loopFraction) + (opponent.IsPrototype ? loopFraction : 0)) * _recordedLapSeconds;
                var distance = PhaseToDistance(phase);
                // Car 9 counts as on its out lap while it is on the lap it started the loop on,
                // and it is credited with two stops.
                var outLap = opponent.CarId == 9 && Math.Floor(distance) == Math.Floor(FirstLap - 1 + opponent.Lead);
                before[i] = new Runner(phase, distance, pace + (opponent.IsPrototype ? loopRate : 0), CompetitorPitState.OnTrack, outLap, opponent.CarId == 9 ? 2 : 1);
            }
        }
        before[^1] = new Runner(playerPhase, playerDistance, pace, CompetitorPitState.OnTrack, false, 1);

        var distances = Array.ConvertAll(before, runner => runner.Distance);
        var order = new int[cars];
        for (var i = 0; i < cars; i++) order[i] = i;
        // Ranks by total distance, furthest first, so a car that has lapped another ranks above
        // it.
        Array.Sort(order, (a, b) => distances[b].CompareTo(distances[a]));

        var competitors = new CompetitorEntry[cars];
        var leaderIndex = order[0];
        var classLeaderIndex = -1;
        var prototypeLeaderIndex = -1;
        int classRank = 0, prototypeRank = 0, playerPosition = 0, playerClassPosition = 0;
        // entrants counts the non-prototype class including the player; classEntrants takes the
        // remaining cars, which are the prototypes.
        var entrants = 0;
        foreach (var opponent in opponents)
            entrants += opponent.IsPrototype ? 0 : 1;
        entrants += 1;
        var classEntrants = cars - entrants;
        // Best-lap times are compared as floats, matching the float fields they end up in.
        var bestHolder = null as string;
        var bestTime = float.MaxValue;
        var classBestHolder = null as string;
        var classBestTime = float.MaxValue;
        var blueFlag = false;
        var flashHeadlights = false;
        var spotter = SpotterClear;
        for (var ranking = 1; ranking <= cars; ranking++)
        {
            var index = order[ranking - 1];
            var opponent = roster[index];
            var isPlayer = opponent is null;
            var prototype = opponent?.IsPrototype ?? false;
            int classPosition;
            // Class positions count up separately for each class in overall order; the first car
            // seen in a class is that class's leader.
            if (prototype)
            {
                classPosition = ++prototypeRank;
                if (prototypeLeaderIndex < 0) prototypeLeaderIndex = index;
            }
            else
            {
                classPosition = ++classRank;
                if (classLeaderIndex < 0) classLeaderIndex = index;
            }
            var runner = before[index];
            // Gap in recorded seconds, positive for cars ahead. A lapped car shows whole laps of
            // difference here.
            var gap = runner.Phase - playerPhase;
            // Relative distance uses the nearest-lap offset, so a car a lap down but just ahead on
            // track reads as a few meters rather than a lap.
            var relativeDistance = Wrap(distances[index] - playerDistance) * _trackMeters;
            var carId = opponent?.CarId ?? 7;
            var fraction = Frac(distances[index]);
            var lapNumber = (int)Math.Floor(distances[index]);
            // Rival lap times vary by up to ±0.25% per lap through Wave. Best laps sit about 0.35%
            // under the base lap, with a fixed ±0.1% per car.
            var lastLapTime = isPlayer ? last : (prototype ? _prototypeLapSeconds : carId == 1 ? _backmarkerLapSeconds : _recordedLapSeconds) * (1 + 0.0025 * Wave(carId, lapNumber));
            var bestLapTime = isPlayer ? best : (prototype ? _prototypeLapSeconds : carId == 1 ? _backmarkerLapSeconds : _recordedLapSeconds) * (0.9965 + 0.001 * Wave(carId, 0));
            // The sector shares of the recorded lap, with the third share as the remainder, split
            // rival lap times into sectors.
            var areaRates = new[] { _recordedSectorEnds[0] / _recordedLapSeconds, (_recordedSectorEnds[1] - _recordedSectorEnds[0]) / _recordedLapSeconds };
            double[] areaWeight =
            [
                1 - areaRates[0] - areaRates[1]
            ];

            // Where each rival is on the lap has to match its distance, or the leaderboard
            // and the track map disagree about who is where.
            var index2 = SampleAt(fraction);
            var pitState = runner.PitState;
            // Cars in the box read 0 and cars in the lane read PitLaneSpeed. On track, a rival
            // reads the recorded speed at its own lap point scaled by its rate.
            var speed = isPlayer ? sample[PreviewLapChannel.Speed] * pace
                : pitState == CompetitorPitState.InPitBox ? 0.0
                : pitState == CompetitorPitState.InPitLane ? PitLaneSpeed
                : _lap[PreviewLapChannel.Speed][index2] * runner.Rate;

            var flagState = fieldFlag;
            // Folds the gap to the nearest lap, in seconds: positive when the car is ahead on
            // track and negative when behind, whatever the lap count.
            var loopLead = Wrap((gap / _recordedLapSeconds)) * _recordedLapSeconds;
            // Sets the blue flag for the player when a prototype is up to 1.2 s behind on track.
            if (!isPlayer && prototype && loopLead < 0 && loopLead >= -BlueFlagSeconds) blueFlag = true;
            // Car 1 gets the blue flag when it is on track and up to 1.2 s ahead of the player.
            if (carId == 1 && runner.PitState == CompetitorPitState.OnTrack && loopLead > 0 && loopLead <= BlueFlagSeconds)
            {
                flagState = CompetitorFlagState.Blue;
                // The headlights are on for a quarter second and off for the next while car 1 is
                // 0.4 to 0.8 s ahead.
                flashHeadlights = loopLead >= HeadlightNearSeconds && loopLead <= HeadlightFarSeconds
                    && (int)Math.Floor(u * HeadlightFlashesPerSecond) % 2 == 0;
            }
            // Any rival on track within 5 m sets the spotter call. Even car ids read as left and
            // odd ones as right, and the last such car in ranking order wins.
            if (!isPlayer && Math.Abs(relativeDistance) < AlongsideMeters && runner.PitState == CompetitorPitState.OnTrack)
                spotter = carId % 2 == 0 ? SpotterCarLeft : SpotterCarRight;

            if (isPlayer)
            {
                playerPosition = ranking;
                playerClassPosition = classPosition;
            }
            // The strict comparison keeps the higher-ranked car when lap times tie.
            if ((float)bestLapTime < bestTime)
            {
                bestTime = (float)bestLapTime;
                bestHolder = opponent?.DriverName ?? "You";
            }
            if (!prototype && (float)bestLapTime < classBestTime)
            {
                classBestTime = (float)bestLapTime;
                classBestHolder = opponent?.DriverName ?? "You";
            }

            // The player's entries use the sector times At passed in; rivals split their lap times
            // by the recorded shares.
            var sectors = isPlayer ? lastSectors : [lastLapTime * areaRates[0], lastLapTime * areaRates[1], lastLapTime * areaWeight[0]];
            var bestLapSectors = isPlayer ? bestSectors : [bestLapTime * areaRates[0], bestLapTime * areaRates[1], bestLapTime * areaWeight[0]];
            // Sets the lap each car last pitted: car 9 from its starting lap, prototypes 11 and
            // the rest 10. Laps since the stop never go below zero.
            var lapsIntoPit = carId == 9 ? (int)Math.Floor(FirstLap - 1 + opponent.Lead) : prototype ? PrototypePitStopLap : PitStopLap;
            var pitStops = runner.Stops;
            var pitHold = Math.Max(0, lapNumber - lapsIntoPit);
            var outLap = runner.OutLap;

            competitors[ranking - 1] = new CompetitorEntry
            {
                CarId = carId,
                IsPlayer = isPlayer,
                IsConnected = true,
                DriverName = opponent?.DriverName ?? "You",
                Initials = opponent?.Initials ?? "YOU",
                TeamName = opponent?.TeamName ?? "simOS Racing",
                CarNumber = opponent?.CarNumber ?? "18",
                CarModel = opponent?.CarModel ?? _lap.TextValue("CarName"),
                ClassName = opponent?.ClassName ?? "GT3",
                ClassColor = opponent?.ClassColor ?? "#33CEFF",
                ClassEntryCount = prototype ? classEntrants : entrants,
                Position = ranking,
                ClassPosition = classPosition,
                GapToPlayer = (float)gap,
                RelativeGap = (float)loopLead,
                RelativeDistance = (float)relativeDistance,
                BestLapTime = (float)bestLapTime,
                LastLapTime = (float)lastLapTime,
                CurrentLap = lapNumber + 1,
                LapsCompleted = lapNumber,
                CurrentSector = SectorOf(fraction),
                SectorTime1 = (float)sectors[0],
                SectorTime2 = (float)sectors[1],
                SectorTime3 = (float)sectors[2],
                BestSectorTime1 = (float)bestLapSectors[0],
                BestSectorTime2 = (float)bestLapSectors[1],
                BestSectorTime3 = (float)bestLapSectors[2],
                LapDistancePercent = (float)fraction,
                WorldPositionX = _lap[PreviewLapChannel.PositionX][index2],
                WorldPositionY = _lap[PreviewLapChannel.PositionY][index2],
                WorldPositionZ = _lap[PreviewLapChannel.PositionZ][index2],
                Speed = (float)speed,
                PitState = pitState,
                PitStopCount = pitStops,
                LapsSincePit = pitHold,
                OnOutLap = outLap,
                FlagState = flagState,
                IRating = opponent?.IRating ?? 2875,
                LicenseString = opponent?.License ?? "A 3.12",
                LicenseCategory = "Road"
            };
        }

        // Leader phases are read from the runners, because the competitor entries carry no phase.
        var leaderPhase = before[leaderIndex].Phase;
        var classLeaderPhase = before[classLeaderIndex].Phase;
        // With no prototype in the field, the prototype leader gap falls back to the overall
        // leader.
        var prototypeLeaderPhase = prototypeLeaderIndex < 0 ? leaderPhase : before[prototypeLeaderIndex].Phase;
        for (var ranking = 0; ranking < cars; ranking++)
        {
            var index = order[ranking];
            var ownClassLeaderPhase = roster[index]?.IsPrototype ?? false ? prototypeLeaderPhase : classLeaderPhase;
            var entry = competitors[ranking];
            competitors[ranking] = entry with
            {
                GapToLeader = (float)(leaderPhase - before[index].Phase),
                GapToClassLeader = (float)(ownClassLeaderPhase - before[index].Phase),
            };
        }

        // When the player leads or runs last, that side gets a default entry, so its gap reads 0
        // and its name null.
        var ahead = playerPosition <= 1 ? default(CompetitorEntry) : competitors[playerPosition - 2];
        var behind = playerPosition >= cars ? default(CompetitorEntry) : competitors[playerPosition];
        // GapBehind is negated so that the car behind reads as a positive gap.
        return new Field
        {
            Competitors = new CompetitorSet(competitors, cars)
            {
                ClassCount = 2,
                PlayerPosition = playerPosition,
                PlayerClassPosition = playerClassPosition,
                PlayerClassEntryCount = entrants,
                CarsAhead = playerPosition - 1,
                CarsBehind = cars - playerPosition,
                CarsAheadInClass = playerClassPosition - 1,
                CarsBehindInClass = entrants - playerClassPosition,
                BestLapHolderName = bestHolder,
                BestLapTime = bestTime,
                ClassBestLapHolderName = classBestHolder,
                ClassBestLapTime = classBestTime
            },
            Leader = competitors[0],
            PlayerPosition = playerPosition,
            PlayerClassPosition = playerClassPosition,
            PlayerClassCount = entrants,
            GapAhead = ahead.GapToPlayer,
            GapBehind = -behind.GapToPlayer,
            AheadName = ahead.DriverName,
            BehindName = behind.DriverName,
            GapToLeader = leaderPhase - playerPhase,
            BlueFlag = blueFlag,
            FlashHeadlights = flashHeadlights,
            Spotter = spotter
        };
    }

    // One field position, fully worked out: where it is, how fast it is said to be going,
    // whether it is in the pits or on an out lap, and how many stops it has made.
    private readonly record struct Runner(double Phase, double Distance, double Rate, CompetitorPitState PitState, bool OutLap, int Stops);

    /// <summary>
    /// Result of BuildField for At: the competitor set plus the player-side values At copies into
    /// the frame.
    /// </summary>
    private sealed class Field
    {
        public required CompetitorSet Competitors { get; init; }
        public required CompetitorEntry Leader { get; init; }
        public required int PlayerPosition { get; init; }
        public required int PlayerClassPosition { get; init; }
        public required int PlayerClassCount { get; init; }
        public required double GapAhead { get; init; }
        public required double GapBehind { get; init; }
        public required string AheadName { get; init; }
        public required string BehindName { get; init; }
        public required double GapToLeader { get; init; }
        public required bool BlueFlag { get; init; }
        public required bool FlashHeadlights { get; init; }
        public required int Spotter { get; init; }
    }

    /// <summary>
    /// A read position in the recording as a fractional sample index. _from and _to are the
    /// neighbouring samples and _fraction is the blend between them; _to wraps to sample 0 after
    /// the last sample.
    /// </summary>
    private readonly struct Sample(PreviewLap lap, double position)
    {
        private readonly PreviewLap _lap = lap;
        private readonly int _from = SampleBefore(lap, position);
        private readonly int _to = (SampleBefore(lap, position) + 1) % lap.SampleCount;
        private readonly double _fraction = Math.Clamp(position - SampleBefore(lap, position), 0d, 1d);

        // The lap-distance channel is a sawtooth wrapping at the finish line rather than a
        // monotonic distance, so interpolating it raw across the line would sweep backwards.
        // The far sample is lifted by a lap there and the result folded back into range.
        public double LapDistance
        {
            get
            {
                var distance = _lap[PreviewLapChannel.LapDistance];
                var from = distance[_from];
                var to = distance[_to];
                // For example, 0.998 followed by 0.002 at a fraction of 0.5 blends to 1.0 and
                // folds back to 0.0.
                if (to < from - 0.5) to += 1;
                var blended = from + (to - from) * _fraction;
                return blended - Math.Floor(blended);
            }
        }

        public double this[PreviewLapChannel channel]
        {
            get
            {
                var values = _lap[channel];
                // A linear blend between the two neighbours; at the last sample it blends toward
                // sample 0.
                return values[_from] + (values[_to] - values[_from]) * _fraction;
            }
        }

        // For counters that keep rising over the lap, such as fuel used: across the line the
        // value rises towards valueAfterLast instead of falling back to the first sample.
        public double Rising(PreviewLapChannel channel, double valueAfterLast)
        {
            var values = _lap[channel];
            // Only the step from the last sample to sample 0 uses valueAfterLast.
            var to = _to == 0 ? valueAfterLast : values[_to];
            return values[_from] + (to - values[_from]) * _fraction;
        }

        // For channels that step rather than blend, such as the gear and indicator lights.
        public double Discrete(PreviewLapChannel channel)
        {
            var values = _lap[channel];
            // Takes the nearest sample: _from below halfway, otherwise _to.
            return values[_fraction < 0.5 ? _from : _to];
        }

        /// <summary>
        /// Clamps the position into the recording and caps the index at the last sample. For
        /// example, 599.4 with 600 samples gives 599, whose neighbour wraps to 0.
        /// </summary>
        private static int SampleBefore(PreviewLap lap, double position) =>
            Math.Min((int)Math.Floor(Math.Clamp(position, 0d, lap.SampleCount)), lap.SampleCount - 1);
    }
}
