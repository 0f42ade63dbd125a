/*
 * Classifies each lap for fuel and lap-time learning by feeding every telemetry frame through
 * Update, which follows the car across 20 equal distance sections and records per-section time,
 * fuel burn and incident evidence in _passes, plus lap-wide reasons in _reasons. When the lap
 * counter advances, CloseLap finishes the open section, Judge drops sections that are covered
 * badly or that stray from their learned median, and the result goes to LapWeightCalculator for
 * weights. Clean laps feed their kept sections into per-section five-sample ring baselines. Those
 * baselines outlive laps, while the lap-scoped fields are reinitialised by BeginLap.
 */
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Classifies every lap: watches the lap's 5% sections (iRacing <c>LapDist</c> ÷
/// 0.05), detects incidents, and — at the crossing — hands the judger the evidence.
/// </summary>
public sealed class LapQualityTracker
{
    /// <summary>Sections per lap: <c>LapDist %</c> ÷ 0.05.</summary>
    public const int SectionCount = 20;

    /// <summary>
    /// Spin thresholds for DetectSpin: a frame counts only when speed, yaw rate and the yaw-to-grip
    /// ratio all pass, and SpinMinFrameCount such frames are needed.
    /// </summary>
    private const float SpinMinSpeedKph = 30f;
    private const float SpinMinYawRateDegreesPerSecond = 86f;
    private const float SpinMinYawToGripRatio = 2f;
    private const float SpinGripFloorG = 1f;
    private const float StandardGravity = 9.81f;
    private const int SpinMinFrameCount = 3;
    /// <summary>
    /// Ring size of each section baseline; from SettledBaselinePasses samples on, Judge uses the
    /// tighter outlier tolerance.
    /// </summary>
    private const int BaselinePasses = 5;
    private const int SettledBaselinePasses = 2;
    private const float OutlierFloorSeconds = 0.5f;
    private const float OutlierShare = 0.12f;
    private const float ColdOutlierFloorSeconds = 1f;
    private const float ColdOutlierShare = 0.25f;
    /// <summary>
    /// Stop detection: the car must first exceed MovingSpeedKph, then stay below StopSpeedKph
    /// outside the pit for StopMinSeconds.
    /// </summary>
    private const float StopSpeedKph = 10f;
    private const float StopMinSeconds = 1f;
    private const float MovingSpeedKph = 30f;
    /// <summary>
    /// These three floors match the like-named constants in LapWeightCalculator, so a section
    /// dropped for impact, collision or a heavy incident is also weighted down there; keep them
    /// equal.
    /// </summary>
    private const float ImpactFloorG = 6f;
    private const float CollisionFloorNewtons = 2000f;
    private const int HeavyIncidentJump = 4;
    /// <summary>
    /// A fuel rise of more than this between two frames marks the section as refuelled.
    /// </summary>
    private const float RefuelLiters = 0.05f;
    private const float RepairNoiseSeconds = 0.5f;
    /// <summary>
    /// Covered yellow sections needed, out of 20, to flag the lap as full-course yellow.
    /// </summary>
    private const int FullCourseYellowSections = 15;
    /// <summary>
    /// Within 5% of the line on either side counts as being at the start/finish line.
    /// </summary>
    private const float LineMargin = 0.05f;
    /// <summary>
    /// A section change of more than two in one frame is flagged as a tow.
    /// </summary>
    private const int MaxSectionStep = 2;

    /// <summary>
    /// Per-section evidence for the current lap, indexed by section and cleared by BeginLap.
    /// </summary>
    private readonly LapQualityTracker.SectionPass[] _passes = new SectionPass[SectionCount];

    // Ring baselines per section: the last kept samples.
    private readonly float[,] _baselineSeconds = new float[SectionCount, BaselinePasses];
    /// <summary>
    /// Row i holds section i's samples; _baselineNext is the next slot to overwrite and
    /// _baselineCount stops at BaselinePasses.
    /// </summary>
    private readonly float[,] _baselineFuel = new float[SectionCount, BaselinePasses];
    private readonly int[] _baselineCount = new int[SectionCount];
    private readonly int[] _baselineNext = new int[SectionCount];

    /// <summary>
    /// -1 means no lap yet, so the next Update calls BeginLap.
    /// </summary>
    private int _lap = -1;

    // Lap-scoped state.
    private LapInvalidReason _reasons;
    private int _lapStartIncidents;
    private int _currentIncidents;
    private float _lapStartRepair;
    private float _maxRepair;
    private int _spinFrameCount;
    private bool _moved;
    private double _stopSeconds;
    private bool _previousClean = true;
    private float _previousCollision;

    // Section timing.
    private bool _useSessionClock;
    private bool _distanceSeen;
    private int _section;
    private bool _sectionPartial;
    private double _sectionStartClock;
    private float _sectionStartFuel;
    private double _previousClock;
    private float _previousFuel;
    private float _previousDistance;

    /// <summary>Feeds one frame; returns a verdict only at a lap crossing.</summary>
    public LapQualityInfo? Update(TelemetryData data, SessionPhase phase)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Once any frame shows a positive session time, timing switches to the session clock and
        // stays there until Reset.
        _useSessionClock |= data.SessionTime > TimeSpan.Zero;

        LapQualityInfo? closed = null;
        // The first frame, or a lap counter that goes backwards, starts a fresh lap without
        // closing the old one, so no verdict comes back.
        if (_lap < 0 || data.CurrentLap < _lap)
        {
            BeginLap(data, phase, atCrossing: false);
        }
        else if (data.CurrentLap > _lap)
        {
            // A crossing is clean only when the counter rises by exactly one and this frame is in
            // the first 5% or the previous frame was in the last 5%. Lap 4 to 5 with a previous
            // distance of 0.97 qualifies; lap 4 to 6 does not.
            bool atCrossing = data.CurrentLap == _lap + 1
                && (data.LapDistancePercent < LineMargin || _previousDistance > 1f - LineMargin);
            if (!atCrossing)
            {
                _reasons |= LapInvalidReason.PartialLap;
            }
            // CloseLap must run before BeginLap, because BeginLap clears _passes and _reasons.
            closed = CloseLap(data, phase);
            BeginLap(data, phase, atCrossing);
        }

        // The crossing frame is accumulated after BeginLap, so it counts toward the new lap.
        Accumulate(data);
        return closed;
    }

    /// <summary>
    /// Only the learned baselines and the clock choice need clearing: with _lap at -1, the next
    /// Update calls BeginLap, which reinitialises all lap-scoped fields.
    /// </summary>
    public void Reset()
    {
        _lap = -1;
        _useSessionClock = false;
        Array.Clear(_passes);
        Array.Clear(_baselineSeconds);
        Array.Clear(_baselineFuel);
        Array.Clear(_baselineCount);
        Array.Clear(_baselineNext);
    }

    /// <summary>
    /// Maps distance to a section, e.g. 0.37 × 20 = 7.4 gives 7; values at or past 1.0 clamp to 19.
    /// </summary>
    private static int SectionOf(float lapDistancePercent)
        => Math.Clamp((int)(lapDistancePercent * SectionCount), 0, SectionCount - 1);

    /// <summary>
    /// Copies the first count ring entries and sorts them, so slot order does not matter; count
    /// must be 1..5. With count 4 and sorted [a,b,c,d] it returns (b+c)/2.
    /// </summary>
    private static float Median(float[,] values, int section, int count)
    {
        Span<float> sorted = stackalloc float[BaselinePasses];
        for (int i = 0; i < count; i++)
        {
            sorted[i] = values[section, i];
        }

        sorted = sorted[..count];
        sorted.Sort();
        return count % 2 == 1 ? sorted[count / 2] : (sorted[(count / 2) - 1] + sorted[count / 2]) / 2f;
    }

    private double ClockOf(TelemetryData data)
        => _useSessionClock ? data.SessionTime.TotalSeconds : data.CurrentLapTime.TotalSeconds;

    /// <summary>
    /// Penalties count as incidents for jump and delta purposes.
    /// </summary>
    private static int IncidentsOf(TelemetryData data) => data.IncidentCount + data.Penalties;

    // --- Lap state machine ---

    private void BeginLap(TelemetryData data, SessionPhase phase, bool atCrossing)
    {
        _lap = data.CurrentLap;
        Array.Clear(_passes);

        bool inPit = data.InPitLane || data.InPitBox || data.IsInGarage;
        bool nearCrossing = data.LapDistancePercent < LineMargin || data.LapDistancePercent > 1f - LineMargin;
        // A lap starts clean only at a true crossing, or when first seen near the line outside the
        // pit; joining at 50% distance gives PartialLap.
        _reasons = atCrossing || (nearCrossing && !inPit) ? LapInvalidReason.None : LapInvalidReason.PartialLap;
        if (phase == SessionPhase.Formation)
        {
            _reasons |= LapInvalidReason.Formation;
        }

        _lapStartIncidents = IncidentsOf(data);
        _currentIncidents = IncidentsOf(data);
        _lapStartRepair = data.RequiredRepairTimeRemaining;
        _maxRepair = data.RequiredRepairTimeRemaining;
        _spinFrameCount = 0;
        _moved = false;
        _stopSeconds = 0d;
        _previousClean = true;
        // Seeds the collision comparison so a force reading left over from the previous lap is not
        // counted again as a new hit.
        _previousCollision = data.CollisionForce;
        _distanceSeen = false;

        // A lap started mid-section leaves that section partial (not Covered) unless it lies
        // within the first 5%.
        _section = atCrossing ? 0 : SectionOf(data.LapDistancePercent);
        _sectionPartial = !atCrossing && data.LapDistancePercent >= LineMargin;
        _passes[_section].Entered = true;
        _sectionStartClock = ClockOf(data);
        _sectionStartFuel = data.FuelLevel;
        _previousClock = _sectionStartClock;
        _previousFuel = data.FuelLevel;
    }

    private void Accumulate(TelemetryData data)
    {
        double clock = ClockOf(data);
        // Clamped at zero, so a clock that goes backwards never shortens the accumulated stop
        // time.
        double elapsed = Math.Max(0d, clock - _previousClock);
        if (data.LapDistancePercent > 0f)
        {
            _distanceSeen = true;
        }

        // Sections move first, so this frame's flags land on the section just entered.
        FollowSection(SectionOf(data.LapDistancePercent), clock, data.FuelLevel);
        _previousDistance = data.LapDistancePercent;

        ref SectionPass pass = ref _passes[_section];
        bool inPit = data.InPitLane || data.InPitBox || data.IsInGarage;
        if (inPit)
        {
            pass.Pit = true;
            _reasons |= LapInvalidReason.PitLap;
        }

        // Compared with the previous frame, so a gradual rise of no more than 0.05 per frame is
        // not marked.
        if (data.FuelLevel > _previousFuel + RefuelLiters)
        {
            pass.Refuel = true;
        }

        RecordFlags(data, ref pass);

        _maxRepair = Math.Max(_maxRepair, data.RequiredRepairTimeRemaining);

        int incidents = IncidentsOf(data);
        // Records the biggest single-frame rise in this section; e.g. going from 2 to 6 in one
        // frame gives a jump of 4, which is heavy.
        if (incidents > _currentIncidents)
        {
            pass.LargestIncidentJump = Math.Max(pass.LargestIncidentJump, incidents - _currentIncidents);
            _currentIncidents = incidents;
            _reasons |= LapInvalidReason.Incident;
        }

        if (!data.IsCleanLap)
        {
            pass.Dirty = true;
            _reasons |= LapInvalidReason.SimDirty;
            // OffTrack is raised only on the frame that turns dirty after a clean one, and not in
            // the pit.
            if (_previousClean && !inPit)
            {
                _reasons |= LapInvalidReason.OffTrack;
            }
        }

        _previousClean = data.IsCleanLap;

        if (DetectSpin(data))
        {
            pass.Spin = true;
            _reasons |= LapInvalidReason.Spin;
        }

        DetectStop(data, inPit, elapsed, ref pass);
        DetectImpact(data, ref pass);

        _previousClock = clock;
        _previousFuel = data.FuelLevel;
    }

    private void RecordFlags(TelemetryData data, ref SectionPass pass)
    {
        if (data.FlagYellow)
        {
            pass.Yellow = true;
            _reasons |= LapInvalidReason.YellowFlag;
        }

        if (data.FlagBlue)
        {
            _reasons |= LapInvalidReason.BlueFlag;
        }

        if (data.FlagRed)
        {
            _reasons |= LapInvalidReason.RedFlag;
        }

        if (data.IsBeingTowed)
        {
            _reasons |= LapInvalidReason.Tow;
        }

        if (data.IsRepairing)
        {
            _reasons |= LapInvalidReason.Repair;
        }
    }

    /// <summary>
    /// Forward moves close the current section and open the new one; backward moves off the seam
    /// change nothing except the tow flag for large steps.
    /// </summary>
    private void FollowSection(int section, double clock, float fuel)
    {
        if (section == _section)
        {
            return;
        }

        // A step across the start/finish seam is not a jump: a wrap back to the
        // first sections enters them once, a step to the last sections is ignored.
        bool seam = (_section >= 18 && section <= 1) || (_section <= 1 && section >= 18);
        if (seam)
        {
            // A wrap such as 19 to 0 enters the first sections only if they were not yet entered
            // this lap; 0 to 19 is ignored.
            if (section < _section && !_passes[section].Entered)
            {
                EnterSection(section, clock, fuel);
            }

            return;
        }

        // Applies both ways: 5 to 9 flags Tow and enters 9, while 9 to 5 flags Tow and stays in 9.
        if (Math.Abs(section - _section) > MaxSectionStep)
        {
            _reasons |= LapInvalidReason.Tow;
        }

        if (section > _section)
        {
            EnterSection(section, clock, fuel);
        }
    }

    /// <summary>
    /// Finishes the current section at this frame, then opens the new one as fully covered because
    /// it was entered at its boundary.
    /// </summary>
    private void EnterSection(int section, double clock, float fuel)
    {
        FinishSection(clock, fuel);
        _section = section;
        _sectionPartial = false;
        _passes[section].Entered = true;
        _sectionStartClock = clock;
        _sectionStartFuel = fuel;
    }

    private void FinishSection(double clock, float fuel)
    {
        ref SectionPass pass = ref _passes[_section];
        // Covered only when the section was timed from its start; Fuel is start minus current
        // level, so burn is positive and a refill is negative.
        pass.Covered = !_sectionPartial;
        pass.Seconds = (float)Math.Max(0d, clock - _sectionStartClock);
        pass.Fuel = _sectionStartFuel - fuel;
    }

    /// <summary>
    /// The stop timer arms after the car has once exceeded 30 km/h this lap; any frame in the pit
    /// or at 10 km/h or more resets it.
    /// </summary>
    private void DetectStop(TelemetryData data, bool inPit, double elapsed, ref SectionPass pass)
    {
        if (data.Speed > MovingSpeedKph)
        {
            _moved = true;
        }

        if (!_moved || inPit || data.Speed >= StopSpeedKph)
        {
            _stopSeconds = 0d;
            return;
        }

        // At 60 frames a second, about 60 consecutive slow frames reach one second and flag the
        // stop.
        _stopSeconds += elapsed;
        if (_stopSeconds >= StopMinSeconds)
        {
            pass.Stop = true;
            _reasons |= LapInvalidReason.Stop;
        }
    }

    private void DetectImpact(TelemetryData data, ref SectionPass pass)
    {
        // Takes the larger absolute of the two accelerations; 6 g or more flags an impact.
        float peakG = Math.Max(Math.Abs(data.LongitudinalAccel), Math.Abs(data.LateralAccel));
        if (peakG >= ImpactFloorG)
        {
            pass.PeakImpactG = Math.Max(pass.PeakImpactG, peakG);
            _reasons |= LapInvalidReason.Impact;
        }

        // Only a changed reading counts, so a force that stays the same across frames is not
        // counted again.
        if (data.CollisionForce != _previousCollision && data.CollisionForce >= CollisionFloorNewtons)
        {
            pass.PeakCollisionForce = Math.Max(pass.PeakCollisionForce, data.CollisionForce);
            _reasons |= LapInvalidReason.Impact;
        }

        _previousCollision = data.CollisionForce;
    }

    // --- Close ---

    private LapQualityInfo CloseLap(TelemetryData crossing, SessionPhase phase)
    {
        // Without the session clock, the section is finished from the last frame's clock and fuel
        // rather than the crossing frame's values.
        if (_useSessionClock)
        {
            FinishSection(crossing.SessionTime.TotalSeconds, crossing.FuelLevel);
        }
        else
        {
            FinishSection(_previousClock, _previousFuel);
        }

        if (phase == SessionPhase.Formation)
        {
            _reasons |= LapInvalidReason.Formation;
        }

        // Uses the lap's peak repair time over its starting value, so repair time counted down
        // during the lap does not cancel a gain.
        float repairGained = Math.Max(0f, _maxRepair - _lapStartRepair);
        if (repairGained >= RepairNoiseSeconds)
        {
            _reasons |= LapInvalidReason.Repair;
        }

        // Without any positive distance reading the lap is judged as one section, section 0.
        int sections = _distanceSeen ? SectionCount : 1;

        int yellowSections = 0;
        for (int i = 0; i < sections; i++)
        {
            if (_passes[i].Covered && _passes[i].Yellow)
            {
                yellowSections++;
            }
        }

        if (yellowSections >= FullCourseYellowSections)
        {
            _reasons |= LapInvalidReason.FullCourseYellow;
        }

        Judgement judged = Judge(sections);
        var evidence = new LapEvidence(
            _reasons,
            (float)judged.Kept / sections,
            judged.WorstTimeLost,
            judged.Spin,
            judged.Stop,
            judged.PeakImpactG,
            judged.LargestIncidentJump,
            judged.PeakCollisionForce,
            repairGained,
            judged.LapTimeMeasurable);

        (float cardWeight, float lapTimeWeight) = LapWeightCalculator.CalculateWeights(evidence);

        // Baselines learn only from laps with none of these reasons; they match
        // LapWeightCalculator.WholeLapReasons, which gives such laps zero weight.
        if ((_reasons & (LapInvalidReason.RedFlag | LapInvalidReason.Tow | LapInvalidReason.Formation | LapInvalidReason.FullCourseYellow | LapInvalidReason.PartialLap)) == LapInvalidReason.None)
        {
            LearnKeptSections(sections, judged.Dropped);
        }

        // The incident count is the change since the lap began, penalties included.
        return new LapQualityInfo(
            _reasons,
            cardWeight,
            lapTimeWeight,
            _currentIncidents - _lapStartIncidents,
            judged.Dropped,
            evidence.KeptFraction,
            judged.EquivalentLapTime,
            judged.EquivalentFuelUsed);
    }

    // --- Judger ---

    private Judgement Judge(int sections)
    {
        var judgement = new Judgement { LapTimeMeasurable = true };
        float keptSeconds = 0f;
        float keptFuel = 0f;
        float droppedBaselineSeconds = 0f;
        float droppedBaselineFuel = 0f;
        int droppedWithoutBaseline = 0;

        for (int i = 0; i < sections; i++)
        {
            ref SectionPass pass = ref _passes[i];
            int baselineCount = _baselineCount[i];
            float baseline = baselineCount > 0 ? Median(_baselineSeconds, i, baselineCount) : 0f;

            // Uncovered, pit and refuel sections are dropped outright, before any baseline test.
            bool dropped = !pass.Covered || pass.Pit || pass.Refuel;
            float timeLost = 0f;
            if (!dropped && baselineCount > 0)
            {
                // Tolerance: the larger of an absolute floor and a share of the
                // baseline; looser while the baseline is still cold.
                float tolerance = baselineCount >= SettledBaselinePasses
                    ? Math.Max(OutlierFloorSeconds, OutlierShare * baseline)
                    : Math.Max(ColdOutlierFloorSeconds, ColdOutlierShare * baseline);
                // With a baseline of 10 s the settled tolerance is max(0.5, 1.2) = 1.2 s, and the
                // cold one is max(1, 2.5) = 2.5 s; an 11.5 s pass loses 1.5 s, which is dropped
                // under the settled tolerance but kept under the cold one.
                timeLost = pass.Seconds - baseline;
                // A pass faster than the baseline by more than the tolerance is dropped only when
                // the sim flagged it dirty.
                dropped = timeLost > tolerance || (-timeLost > tolerance && pass.Dirty);
            }
            else if (!dropped)
            {
                // Without a baseline, only the section's own incident evidence can drop it.
                dropped = pass.Spin || pass.Stop || pass.PeakImpactG >= ImpactFloorG
                    || pass.LargestIncidentJump >= HeavyIncidentJump
                    || pass.PeakCollisionForce >= CollisionFloorNewtons;
            }

            if (!dropped)
            {
                judgement.Kept++;
                keptSeconds += pass.Seconds;
                keptFuel += pass.Fuel;
                continue;
            }

            // Bit i of Dropped marks section i; 20 sections fit in the uint.
            judgement.Dropped |= 1u << i;
            // Pit and refuel drops add no severity evidence, so planned stops are not penalised as
            // incidents.
            if (!pass.Pit && !pass.Refuel)
            {
                judgement.WorstTimeLost = Math.Max(judgement.WorstTimeLost, Math.Max(0f, timeLost));
                judgement.Spin |= pass.Spin;
                judgement.Stop |= pass.Stop;
                judgement.PeakImpactG = Math.Max(judgement.PeakImpactG, pass.PeakImpactG);
                judgement.LargestIncidentJump = Math.Max(judgement.LargestIncidentJump, pass.LargestIncidentJump);
                judgement.PeakCollisionForce = Math.Max(judgement.PeakCollisionForce, pass.PeakCollisionForce);
            }

            if (baselineCount > 0)
            {
                droppedBaselineSeconds += baseline;
                droppedBaselineFuel += Median(_baselineFuel, i, baselineCount);
            }
            else
            {
                droppedWithoutBaseline++;
                // Time cannot be stood in for such a section, so the lap time is unmeasurable;
                // fuel is still estimated below.
                if (pass.Pit || pass.Refuel || !pass.Covered)
                {
                    judgement.LapTimeMeasurable = false;
                }
                else
                {
                    droppedBaselineSeconds += pass.Seconds;
                }
            }
        }

        // With nothing kept there is no measured base, so the equivalent time and fuel stay zero.
        if (judgement.Kept == 0)
        {
            judgement.LapTimeMeasurable = false;
            return judgement;
        }

        judgement.EquivalentLapTime = keptSeconds + droppedBaselineSeconds;
        // Sections without a baseline get the mean kept burn: 2.0 L over 16 kept sections with 2
        // such drops adds 2.0 / 16 × 2 = 0.25 L.
        judgement.EquivalentFuelUsed = keptFuel + droppedBaselineFuel + (keptFuel / judgement.Kept * droppedWithoutBaseline);
        return judgement;
    }

    /// <summary>
    /// Writes each kept section into its ring at the next slot, overwriting the oldest once five
    /// are held.
    /// </summary>
    private void LearnKeptSections(int sections, uint dropped)
    {
        for (int i = 0; i < sections; i++)
        {
            if ((dropped & (1u << i)) != 0)
            {
                continue;
            }

            int slot = _baselineNext[i];
            _baselineSeconds[i, slot] = _passes[i].Seconds;
            _baselineFuel[i, slot] = _passes[i].Fuel;
            _baselineNext[i] = (slot + 1) % BaselinePasses;
            _baselineCount[i] = Math.Min(_baselineCount[i] + 1, BaselinePasses);
        }
    }

    // A spin: yaw well beyond what the lateral grip explains, held over several frames.
    private bool DetectSpin(TelemetryData data)
    {
        float speedKph = data.Speed;
        float yawRate = MathF.Abs(data.YawRate);
        // Compares the yaw-implied lateral acceleration (yaw rate × speed) in g; at 90°/s and 108
        // km/h it is 1.571 × 30 / 9.81 ≈ 4.8 g, above twice a 1.5 g lateral reading.
        float yawGripRatio = yawRate * (MathF.PI / 180f) * (speedKph / 3.6f) / StandardGravity;
        float gripG = MathF.Max(MathF.Abs(data.LateralAccel), SpinGripFloorG);

        if (yawRate > SpinMinYawRateDegreesPerSecond
            && yawGripRatio > SpinMinYawToGripRatio * gripG
            && speedKph > SpinMinSpeedKph)
        {
            _spinFrameCount++;
            return _spinFrameCount >= SpinMinFrameCount;
        }

        // The counter decays by one rather than resetting, so a single quiet frame does not
        // restart the count.
        if (_spinFrameCount > 0)
        {
            _spinFrameCount--;
        }

        return false;
    }

    /// <summary>
    /// One section's evidence for the current lap; Seconds and Fuel are set when the section is
    /// finished.
    /// </summary>
    private struct SectionPass
    {
        public bool Entered;
        public bool Covered;
        public float Seconds;
        public float Fuel;
        public bool Pit;
        public bool Refuel;
        public bool Yellow;
        public bool Dirty;
        public bool Spin;
        public bool Stop;
        public float PeakImpactG;
        public int LargestIncidentJump;
        public float PeakCollisionForce;
    }

    /// <summary>
    /// Judge's summary: counts and totals for the equivalent lap, plus the worst evidence among
    /// dropped sections that were not pit or refuel drops.
    /// </summary>
    private struct Judgement
    {
        public int Kept;
        public uint Dropped;
        public float WorstTimeLost;
        public bool Spin;
        public bool Stop;
        public float PeakImpactG;
        public int LargestIncidentJump;
        public float PeakCollisionForce;
        public bool LapTimeMeasurable;
        public float EquivalentLapTime;
        public float EquivalentFuelUsed;
    }
}
