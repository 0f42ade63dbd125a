namespace SimOs.Core.GameTelemetry.Fuel
{
    /// <summary>
    /// Represents comprehensive data for a single competitor on track in iRacing.
    /// Used for race monitoring, gap calculations, class filtering, and driver identification.
    /// </summary>
    public sealed class CompetitorData
    {
        /// <summary>
        /// Ring buffer of recent lap times feeding AverageLapTime.
        /// </summary>
        private const int LapTimeSampleSize = 10;
        private readonly float[] _lapTimeSamples = new float[LapTimeSampleSize];
        private int _lapTimeSampleCount;
        private int _lapTimeSampleIndex;

        /// <summary>
        /// iRacing internal Car ID (unique identifier). 0 if unknown.
        /// </summary>
        public int CarId { get; set; }

        /// <summary>
        /// Current race position (1st, 2nd, 3rd, etc.). 0 if unknown.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Current lap number.
        /// </summary>
        public int CurrentLap { get; set; }

        /// <summary>
        /// Lap progress as a percentage [0.0 - 1.0]. Indicates how far through the current lap.
        /// </summary>
        public float LapDistancePercent { get; set; }

        /// <summary>
        /// Time to complete the most recent lap in seconds.
        /// </summary>
        public float LastLapTime { get; set; }

        /// <summary>
        /// Personal best lap time in seconds.
        /// </summary>
        public float BestLapTime { get; set; }

        /// <summary>
        /// Time gap to the player in seconds (positive = behind player, negative = ahead).
        /// </summary>
        public float GapToPlayer { get; set; }

        /// <summary>
        /// Time gap to the leader in seconds (positive = behind leader, negative = ahead).
        /// </summary>
        public float GapToLeader { get; set; }

        /// <summary>
        /// True once the simulator is seen publishing a dynamically updating GapToLeader for this car.
        /// </summary>
        public bool GapToLeaderPublished { get; set; }

        /// <summary>
        /// True if the car is currently in the pit lane.
        /// </summary>
        public bool InPitLane { get; set; }

        /// <summary>
        /// Number of pit stops taken during the race.
        /// </summary>
        public int PitStopCount { get; set; }

        /// <summary>
        /// True if the car has recently been in the pit lane.
        /// Cleared by AdvancePitLapCounters once LapsSincePitExit exceeds 2.
        /// </summary>
        public bool WasRecentlyInPit { get; set; }

        /// <summary>
        /// Number of laps completed since exiting the pit. Negative (-1) means never pitted.
        /// </summary>
        public int LapsSincePitExit { get; set; } = -1;

        /// <summary>
        /// True if the current lap should be excluded from gap and lap calculations.
        /// </summary>
        public bool CurrentLapExcluded { get; set; }

        /// <summary>
        /// Driver name from iRacing (e.g., "John Doe"). Null if unknown.
        /// </summary>
        public string? DriverName { get; set; }

        /// <summary>
        /// Driver short name / initials (e.g., "J. DOE"). Null if unknown.
        /// </summary>
        public string? Initials { get; set; }

        /// <summary>
        /// Car class identifier. Cars in same class are directly comparable. Null if unknown.
        /// </summary>
        public string? CarClass { get; set; }

        /// <summary>
        /// Position within their class (1st, 2nd, 3rd Prototype, etc.). 0 if unknown.
        /// </summary>
        public int ClassPosition { get; set; }

        /// <summary>
        /// Number of cars competing in their class.
        /// </summary>
        public int ClassEntryCount { get; set; }

        /// <summary>
        /// Class color as hex RGBA (e.g., "ffffff"). Used for visual indicators. Null if unknown.
        /// </summary>
        public string? ClassColor { get; set; }

        /// <summary>
        /// Team name for team events. Empty string for solo drivers.
        /// </summary>
        public string? TeamName { get; set; }

        /// <summary>
        /// Car number (typically numeric, e.g., "42", "101"). Null if unknown.
        /// </summary>
        public string? CarNumber { get; set; }

        /// <summary>
        /// Car model name (e.g., "GR86"). Null if unknown.
        /// </summary>
        public string? CarModel { get; set; }

        /// <summary>
        /// iRating (skill rating). Range ~0-9999. 0 if unknown.
        /// </summary>
        public int IRating { get; set; }

        /// <summary>
        /// License string (e.g., "A 3.45", "B 2.99", "R 4.89"). Null if unknown.
        /// </summary>
        public string? LicenseString { get; set; }

        /// <summary>
        /// License category extracted from license string (e.g., "A", "B", "R", "P"). Null if unknown.
        /// </summary>
        public string? LicenseCategory { get; set; }

        /// <summary>
        /// Number of laps the competitor has fully completed in the current session.
        /// </summary>
        public int LapsCompleted { get; set; }

        /// <summary>
        /// Pit state classification of the competitor.
        /// </summary>
        public SimOs.Models.CompetitorPitState PitState { get; set; }

        /// <summary>
        /// Flag classification of the competitor.
        /// </summary>
        public SimOs.Models.CompetitorFlagState FlagState { get; set; }

        /// <summary>
        /// True if the competitor is still present in the most recent telemetry tick. Initialized to true.
        /// </summary>
        public bool IsConnected { get; set; } = true;

        /// <summary>
        /// Sector the competitor is currently in.
        /// </summary>
        public int CurrentSector { get; set; }

        /// <summary>
        /// Most recent sector split times in seconds.
        /// </summary>
        public float SectorTime1 { get; set; }

        public float SectorTime2 { get; set; }

        public float SectorTime3 { get; set; }

        /// <summary>
        /// Best observed sector times in seconds. 0 until a time has been recorded.
        /// </summary>
        public float BestSectorTime1 { get; set; }

        public float BestSectorTime2 { get; set; }

        public float BestSectorTime3 { get; set; }

        /// <summary>
        /// World-space X coordinate (meters) of this car.
        /// </summary>
        public float WorldPositionX { get; set; }

        /// <summary>
        /// World-space Y coordinate (elevation, meters) of this car.
        /// </summary>
        public float WorldPositionY { get; set; }

        /// <summary>
        /// World-space Z coordinate (meters) of this car.
        /// </summary>
        public float WorldPositionZ { get; set; }

        /// <summary>
        /// This car's own momentary speed, m/s. 0 when not available.
        /// </summary>
        public float Speed { get; set; }

        /// <summary>
        /// Most recent iRacing SessionTime observed for this competitor. -1 if none yet.
        /// </summary>
        public float LastSessionTime { get; set; } = -1f;

        /// <summary>
        /// SessionTime captured when the car entered the current sector. -1 (sentinel) means
        /// "no sector entry captured yet".
        /// </summary>
        public float SectorEntrySessionTime { get; set; } = -1f;

        /// <summary>
        /// Average lap time over the last 10 valid laps in seconds.
        /// </summary>
        public float AverageLapTime { get; private set; }

        /// <summary>
        /// Stamp of the snapshot in which this competitor was last updated.
        /// </summary>
        public long LastUpdateTicks { get; private set; }

        /// <summary>
        /// Advance the just-pitted lap counters by one completed lap. Does nothing while
        /// LapsSincePitExit is negative; clears WasRecentlyInPit once it exceeds 2.
        /// </summary>
        public void AdvancePitLapCounters()
        {
            // -1 means the car has not pitted, so no laps since pit exit are counted.
            if (LapsSincePitExit < 0)
            {
                return;
            }

            LapsSincePitExit++;
            // The flag stays set through the first two completed laps after pitting and clears on
            // the third.
            if (LapsSincePitExit > 2)
            {
                WasRecentlyInPit = false;
            }
        }

        /// <summary>
        /// Append a single completed lap time to the car's running window and update AverageLapTime.
        /// Ignores non-positive or over-10-minute samples and laps while WasRecentlyInPit is set.
        /// The window holds the last 10 lap times.
        /// </summary>
        public void AddLapTime(float lapTime)
        {
            if (lapTime <= 0f || lapTime > 600f) // Filter out invalid lap times, below 0 and above 10 minutes
            {
                return;
            }

            // Just pitted, don't pollute the pace average with the slow entry lap.
            if (WasRecentlyInPit)
            {
                return;
            }

            // Index wraps modulo 10, overwriting the oldest sample once the window is full.
            _lapTimeSamples[_lapTimeSampleIndex] = lapTime;
            _lapTimeSampleIndex = (_lapTimeSampleIndex + 1) % LapTimeSampleSize;
            if (_lapTimeSampleCount < LapTimeSampleSize)
            {
                _lapTimeSampleCount++;
            }

            // Only the first _lapTimeSampleCount slots are summed; while filling, unused slots are
            // still zero and stay excluded. E.g. laps 90 and 92 give 91.
            float sum = 0f;
            for (int i = 0; i < _lapTimeSampleCount; i++)
            {
                sum += _lapTimeSamples[i];
            }
            AverageLapTime = sum / _lapTimeSampleCount;
        }

        /// <summary>
        /// Calculate estimated time for competitor to finish their current lap.
        /// Formula: AverageLapTime * (1.0 - LapDistancePercent).
        /// Falls back to BestLapTime if average not available.
        /// Returns -1 if data unavailable.
        /// </summary>
        public float EstimateTimeToFinishLap()
        {
            // Average pace is preferred; the best lap is the fallback before any lap is recorded.
            float referenceLapTime = AverageLapTime > 0f ? AverageLapTime : BestLapTime;
            if (referenceLapTime <= 0f)
            {
                return -1f;
            }

            // Example: 90 s reference at 0.25 through the lap gives 67.5 s left. No clamping, so a
            // LapDistancePercent outside 0-1 yields a negative or over-lap estimate.
            return referenceLapTime * (1.0f - LapDistancePercent);
        }

        /// <summary>
        /// Mark this competitor as updated in the snapshot with the given stamp.
        /// </summary>
        public void MarkUpdated(long ticks)
        {
            LastUpdateTicks = ticks;
        }

        /// <summary>
        /// Reset all data for reuse in a new race/session.
        /// Initializes all fields to default unknown state.
        /// </summary>
        public void Reset()
        {
            // Must put every property back to its initializer value, including the -1 sentinels,
            // so a reused instance looks new.
            CarId = 0;
            Position = 0;
            CurrentLap = 0;
            LapDistancePercent = 0f;
            LastLapTime = 0f;
            BestLapTime = 0f;
            GapToPlayer = 0f;
            GapToLeader = 0f;
            GapToLeaderPublished = false;
            InPitLane = false;
            PitStopCount = 0;
            WasRecentlyInPit = false;
            LapsSincePitExit = -1;
            CurrentLapExcluded = false;
            DriverName = null;
            CarClass = null;
            ClassPosition = 0;
            ClassEntryCount = 0;
            ClassColor = null;
            TeamName = null;
            CarNumber = null;
            CarModel = null;
            Initials = null;
            IsConnected = true;
            LapsCompleted = 0;
            PitState = SimOs.Models.CompetitorPitState.Unknown;
            FlagState = SimOs.Models.CompetitorFlagState.None;
            CurrentSector = 0;
            SectorTime1 = 0f;
            SectorTime2 = 0f;
            SectorTime3 = 0f;
            BestSectorTime1 = 0f;
            BestSectorTime2 = 0f;
            BestSectorTime3 = 0f;
            WorldPositionX = 0f;
            WorldPositionY = 0f;
            WorldPositionZ = 0f;
            Speed = 0f;
            IRating = 0;
            LicenseString = null;
            LicenseCategory = null;
            LastSessionTime = -1f;
            SectorEntrySessionTime = -1f;
            AverageLapTime = 0f;
            LastUpdateTicks = 0;
            // Clearing the window matters because the average loop reads slots by count, and stale
            // samples would otherwise reappear.
            _lapTimeSampleIndex = 0;
            _lapTimeSampleCount = 0;
            System.Array.Clear(_lapTimeSamples, 0, _lapTimeSamples.Length);
        }
    }
}
