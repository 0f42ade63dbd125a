/*
 * Keeps one pooled CompetitorData per car id, updated from per-frame telemetry samples, and turns
 * them into a position-ordered CompetitorSet on demand. UpdateCompetitor copies a sample's fields
 * under _lock and, using the car's previous state, derives what the feed leaves out: speed, sector
 * times, pit counts, lap exclusion and initials. It then drops cars that have been silent for five
 * seconds. BuildSnapshot, under the same lock, sorts cars into reusable buffers and fills in gaps
 * to the leader, class buckets and ranks. It then builds one entry per car relative to the player,
 * plus a set-level summary. Track length, sector boundaries, player id and caution are set
 * separately and feed both paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Fuel
{
    /// <summary>
    /// Tracks competitor state from telemetry samples and builds position-ordered snapshots.
    /// </summary>
    public sealed class CompetitorTracker
    {
        /// <summary>
        /// Starting size for the pool and the snapshot buffers; both grow past it when more cars
        /// appear.
        /// </summary>
        private const int InitialCapacity = 16;
        /// <summary>
        /// Stopwatch ticks are compared raw against this value, so it is derived from
        /// Stopwatch.Frequency to equal five seconds on any host.
        /// </summary>
        private static readonly long StaleDataThresholdTicks = 5 * Stopwatch.Frequency; // 5 seconds in stopwatch ticks
        /// <summary>
        /// A lap completed from this lap number updates LastLapTime but is never added to the
        /// lap-time history.
        /// </summary>
        private const int FirstLap = 1;
        /// <summary>
        /// Upper bound in seconds for a timed sector; a longer span between two crossings is not
        /// banked.
        /// </summary>
        private const float MaxPlausibleLapTime = 600f;
        /// <summary>
        /// Derived speeds are clamped into 0 to 500 km/h.
        /// </summary>
        private const float MaxPlausibleSpeedKph = 500f;
        /// <summary>
        /// Session-time steps longer than this between two samples are too coarse to derive a speed
        /// from, so the last known speed is kept.
        /// </summary>
        private const float MaxPlausibleFrameSeconds = 5f;

        /// <summary>
        /// Live cars keyed by car id; every read and write of it happens under _lock.
        /// </summary>
        private readonly Dictionary<int, CompetitorData> _competitors = new(InitialCapacity);
        /// <summary>
        /// Guards _competitors, the pooled objects and the snapshot buffers between the per-frame
        /// update path and snapshot builds.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Spare CompetitorData objects, prefilled with 16 in the constructor and capped at 64 by
        /// ReturnToPool, so new cars usually reuse an instance.
        /// </summary>
        private readonly List<CompetitorData> _pool = new(InitialCapacity);

        // Buffers reused by every BuildSnapshot call.
        private readonly List<string> _classNames = new();
        /// <summary>
        /// Parallel to _classNames: index i holds the car count, running rank and first-row gap of
        /// class i; all four lists are rebuilt on each BuildSnapshot.
        /// </summary>
        private readonly List<int> _classEntryCounts = new();
        private readonly List<int> _classRanks = new();
        private readonly List<float> _classLeaderGaps = new();

        /// <summary>
        /// Car id of the last car reported in position 1, or -1 when none has been seen, after
        /// Reset, or after that car went stale.
        /// </summary>
        private int _leaderCarId = -1;
        /// <summary>
        /// -1 means no player car, which leaves player-relative gaps and counts at zero.
        /// </summary>
        private int _playerCarId = -1;
        private bool _sessionCaution;
        /// <summary>
        /// Zero turns off speed derivation, derived gaps to the leader and relative distances.
        /// </summary>
        private float _trackLengthMeters;
        /// <summary>
        /// Ascending lap fractions at which sectors start; null leaves the current sector to the
        /// feed.
        /// </summary>
        private float[] _sectorBoundaries;

        /// <summary>
        /// _ordered and _sortKeys are sorted together by position, and _snapshot receives one entry
        /// per sorted row; EnsureCapacity grows all three together, so they always share one
        /// length.
        /// </summary>
        private CompetitorData[] _ordered = new CompetitorData[InitialCapacity];
        private int[] _sortKeys = new int[InitialCapacity];
        private CompetitorEntry[] _snapshot = new CompetitorEntry[InitialCapacity];

        public CompetitorTracker()
        {
            for (var i = 0; i < InitialCapacity; i++)
            {
                _pool.Add(new CompetitorData());
            }
        }

        /// <summary>
        /// Returns the live pooled object rather than a copy, so later updates change what the
        /// caller holds; null when no car has reported position 1 or that car went stale.
        /// </summary>
        public CompetitorData Leader
        {
            get
            {
                lock (_lock)
                {
                    return _leaderCarId >= 0 && _competitors.TryGetValue(_leaderCarId, out var leader)
                        ? leader
                        : null;
                }
            }
        }

        /// <summary>
        /// ToArray snapshots the references under the lock so callers can enumerate without holding
        /// it; the CompetitorData objects themselves stay live.
        /// </summary>
        public IReadOnlyCollection<CompetitorData> Competitors
        {
            get
            {
                lock (_lock)
                {
                    return _competitors.Values.ToArray();
                }
            }
        }

        public void SetPlayerCarId(int carId)
        {
            _playerCarId = carId;
        }

        public void SetSessionCaution(bool underCaution)
        {
            _sessionCaution = underCaution;
        }

        /// <summary>
        /// Negative or zero lengths are stored as 0, which turns off every meter-based derivation.
        /// </summary>
        public void SetTrackLength(float meters)
        {
            _trackLengthMeters = meters > 0f ? meters : 0f;
        }

        /// <summary>
        /// The span is copied because a span cannot be stored in a field; an empty span clears the
        /// boundaries, so ApplySectors falls back to the feed's CurrentSector.
        /// </summary>
        public void SetSectorBoundaries(ReadOnlySpan<float> boundaries)
        {
            _sectorBoundaries = boundaries.Length > 0 ? boundaries.ToArray() : null;
        }

        /// <summary>
        /// Updates competitor data from individual telemetry values by building a
        /// CompetitorSample and passing it to the sample overload.
        /// </summary>
        public void UpdateCompetitor(
            int carId,
            int position,
            int currentLap,
            float lapDistPct,
            float lastLapTime,
            float bestLapTime,
            float gapToLeader,
            bool inPitLane,
            string driverName = null,
            string carClass = null,
            int classPosition = 0)
        {
            // Convert to CompetitorSample and use the unified update path
            var sample = new CompetitorSample
            {
                CarId = carId,
                Position = position,
                CurrentLap = currentLap,
                LapsCompleted = currentLap > 0 ? currentLap - 1 : 0,
                LapDistancePercent = lapDistPct,
                LastLapTime = lastLapTime,
                BestLapTime = bestLapTime,
                GapToLeader = gapToLeader,
                PitState = inPitLane ? CompetitorPitState.InPitLane : CompetitorPitState.OnTrack,
                DriverName = driverName,
                ClassName = carClass,
                ClassPosition = classPosition > 0 ? classPosition : null
            };
            // Because gapToLeader is always passed, the sample always carries a gap, so these cars
            // count as having published one and DeriveGapsToLeader leaves them alone.
            // LapsCompleted is currentLap minus one (lap 5 gives 4, lap 0 gives 0), and a
            // classPosition of 0 becomes null so that BucketClasses ranks the car.
            UpdateCompetitor(sample);
        }

        /// <summary>
        /// Updates competitor data from a raw telemetry sample.
        /// Called for every car every frame. Fields are copied into the pooled
        /// CompetitorData under the lock.
        /// </summary>
        public void UpdateCompetitor(in CompetitorSample sample)
        {
            // Taken once so the car's update stamp and the stale sweep below use the same instant.
            var frameTicks = Stopwatch.GetTimestamp();

            // Apply the raw fields under the lock so the worker's snapshot build never
            // observes a half-written sample. Everything derivable is resolved below.
            lock (_lock)
            {
                // The first sample for a car id rents a reset object and registers it under that
                // id.
                if (!_competitors.TryGetValue(sample.CarId, out var data))
                {
                    data = RentFromPool();
                    data.CarId = sample.CarId;
                    _competitors[sample.CarId] = data;
                }

                // Lap-boundary and position-transition state as it stood before this sample.
                var previousLap = data.CurrentLap;
                // These values must be read before the copies below overwrite them: speed uses the
                // old distance and session time, pit edges use wasInPit, and lap completion
                // compares against previousLap.
                var previousLapDist = data.LapDistancePercent;
                var previousSessionTime = data.LastSessionTime;
                var wasInPit = data.InPitLane;
                var inPitLane = IsInPitLane(sample.PitState);

                // Raw + direct-copy fields.
                data.Position = sample.Position;
                data.CurrentLap = sample.CurrentLap;
                data.LapsCompleted = sample.LapsCompleted;
                data.LapDistancePercent = sample.LapDistancePercent;
                // Non-positive best laps are stored as 0, the no-time value that the snapshot's
                // fastest-lap search skips.
                data.BestLapTime = PositiveOrZero(sample.BestLapTime);
                // When the feed gives no gap this frame, the old GapToLeader value stays in place
                // until DeriveGapsToLeader can replace it.
                if (sample.GapToLeader.HasValue)
                {
                    var gapToLeader = sample.GapToLeader.Value;
                    data.GapToLeader = gapToLeader;
                    data.GapToLeaderPublished = true;
                }
                else
                {
                    data.GapToLeaderPublished = false;
                }
                data.PitState = sample.PitState;
                data.InPitLane = inPitLane;
                data.FlagState = sample.FlagState;
                data.IsConnected = sample.IsConnected;
                data.CarClass = sample.ClassName;
                data.ClassColor = sample.ClassColor;
                data.TeamName = sample.TeamName;
                data.CarNumber = sample.CarNumber;
                data.CarModel = sample.CarModel;
                data.WorldPositionX = sample.WorldPositionX;
                data.WorldPositionY = sample.WorldPositionY;
                data.WorldPositionZ = sample.WorldPositionZ;
                data.IRating = sample.IRating;
                data.LicenseString = sample.LicenseString;
                data.LicenseCategory = sample.LicenseCategory;

                // Initials are rebuilt only when the name actually changes, which avoids building
                // a new string every frame for a known driver.
                if (!string.Equals(data.DriverName, sample.DriverName, StringComparison.Ordinal))
                {
                    data.DriverName = sample.DriverName;
                    data.Initials = BuildInitials(sample.DriverName);
                }

                data.ClassPosition = sample.ClassPosition ?? 0;
                // A feed speed wins. Otherwise speed comes from the change in lap distance over
                // session time, or the previous speed is kept when that cannot be computed.
                data.Speed = sample.Speed ?? DeriveSpeed(previousLapDist, sample.LapDistancePercent, previousSessionTime, sample.SessionTime, data.Speed);

                ApplySectors(data, sample);

                // Pit stops: a driver-reported total wins, otherwise count the inbound edge.
                if (sample.PitStopCount.HasValue)
                {
                    var pitStopCount = sample.PitStopCount.Value;
                    data.PitStopCount = pitStopCount;
                }
                else if (!wasInPit && inPitLane)
                {
                    // A car that stays in the pit lane over many frames counts once, because only
                    // the on-track-to-pit transition adds a stop.
                    data.PitStopCount++;
                }

                // The in-progress lap goes unscored on any pit lap, and under caution.
                if (inPitLane || _sessionCaution || sample.FlagState == CompetitorFlagState.Yellow)
                {
                    // The flag stays set for the rest of the lap, and only lap completion below
                    // resets it. Because this check runs first, a sample that completes a lap
                    // while in the pit lane also excludes the lap just finished.
                    data.CurrentLapExcluded = true;
                }

                // A clean outbound boundary marks the out-lap.
                if (wasInPit && !inPitLane)
                {
                    data.WasRecentlyInPit = true;
                    // A LapsSincePitExit of 0 is what the snapshot reports as OnOutLap.
                    data.LapsSincePitExit = 0;
                }

                // New lap completed.
                if (sample.CurrentLap > previousLap)
                {
                    data.AdvancePitLapCounters();
                    if (sample.LastLapTime > 0f)
                    {
                        data.LastLapTime = sample.LastLapTime;
                        // Lap times enter the history only from the second completed lap on, and
                        // only if nothing excluded the lap. Example: lap 1 to 2 at 95 s updates
                        // LastLapTime only; lap 2 to 3 at 93 s also calls AddLapTime if the lap
                        // was clean.
                        if (!data.CurrentLapExcluded && previousLap != FirstLap)
                        {
                            data.AddLapTime(sample.LastLapTime);
                        }
                    }
                    // The new lap starts excluded only if the car is still in the pit lane.
                    data.CurrentLapExcluded = inPitLane;
                }

                data.LastSessionTime = sample.SessionTime;
                data.MarkUpdated(frameTicks);

                // The leader id moves only when some car reports position 1; otherwise it keeps
                // the previous id until the car goes stale or Reset runs.
                if (sample.Position == 1)
                {
                    _leaderCarId = sample.CarId;
                }
            }

            // Remove stale entries.
            CleanupStaleEntries(frameTicks);
        }

        /// <summary>
        /// Returns default when no cars are tracked. The steps run in a fixed order: sorting fills
        /// _ordered, gaps must be derived before BucketClasses records each class leader's gap, and
        /// entries must exist before BuildSet summarizes them. The player's average or best lap is
        /// the pace used for all relative gaps.
        /// </summary>
        public CompetitorSet BuildSnapshot()
        {
            lock (_lock)
            {
                var count = _competitors.Count;
                if (count == 0)
                {
                    return default;
                }

                EnsureCapacity(count);
                OrderByPosition(count);
                DeriveGapsToLeader(count);
                BucketClasses(count);

                var playerIndex = FindPlayerIndex(count);
                var player = playerIndex >= 0 ? _ordered[playerIndex] : null;
                var referenceLapTime = ReferenceLapTime(player);

                for (var index = 0; index < count; index++)
                {
                    _snapshot[index] = BuildEntry(_ordered[index], index, player, referenceLapTime);
                }

                return BuildSet(count, player);
            }
        }

        /// <summary>
        /// Linear search over live cars; returns the first car with that position as a live object,
        /// or null when none matches.
        /// </summary>
        public CompetitorData GetByPosition(int position)
        {
            lock (_lock)
            {
                foreach (var data in _competitors.Values)
                {
                    if (data.Position == position)
                    {
                        return data;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns every tracked object to the pool, up to its cap, and clears the leader, player,
        /// caution and track length.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                foreach (var data in _competitors.Values)
                {
                    data.Reset();
                    ReturnToPool(data);
                }

                _competitors.Clear();
                _leaderCarId = -1;
                _playerCarId = -1;
                _sessionCaution = false;
                _trackLengthMeters = 0f;
            }
        }

        /// <summary>
        /// Entering, in lane, in box and exiting all count as pit lane; any other state counts as
        /// on track.
        /// </summary>
        private static bool IsInPitLane(CompetitorPitState state) =>
            state is CompetitorPitState.EnteringPits or CompetitorPitState.InPitLane or
                     CompetitorPitState.InPitBox or CompetitorPitState.ExitingPits;

        /// <summary>
        /// Takes the first letter of up to three whitespace-separated words and upper-cases it.
        /// Example: "alpha bravo charlie delta" gives "ABC"; null, empty or all-whitespace names
        /// give null.
        /// </summary>
        private static string BuildInitials(string driverName)
        {
            if (string.IsNullOrWhiteSpace(driverName))
            {
                return null;
            }

            Span<char> chars = stackalloc char[3];
            var count = 0;
            var start = true;
            foreach (var c in driverName)
            {
                if (char.IsWhiteSpace(c))
                {
                    start = true;
                    continue;
                }

                if (start && count < chars.Length)
                {
                    chars[count++] = char.ToUpperInvariant(c);
                }
                start = false;
            }

            return count > 0 ? new string(chars[..count]) : null;
        }

        /// <summary>
        /// Folds a lap-distance percent difference into [-0.5, 0.5].
        /// </summary>
        private static float WrapLapFraction(float delta)
        {
            // Example: 0.02 − 0.98 = −0.96 becomes 0.04, a small forward step across the line
            // rather than almost a full lap backwards.
            while (delta > 0.5f)
            {
                delta -= 1f;
            }

            while (delta < -0.5f)
            {
                delta += 1f;
            }

            return delta;
        }

        /// <summary>Car's average lap time, falling back to its best.</summary>
        private static float ReferenceLapTime(CompetitorData car)
        {
            // Returns 0 when there is no car, or when it has no positive average or best lap;
            // callers treat 0 as no pace.
            if (car is null)
            {
                return 0f;
            }

            return car.AverageLapTime > 0f ? car.AverageLapTime
                : car.BestLapTime > 0f ? car.BestLapTime
                : 0f;
        }

        /// <summary>
        /// Race distance in meters: completed laps plus the fraction of the current lap, times the
        /// track length.
        /// </summary>
        private static float TotalDistanceMeters(CompetitorData row, float trackLengthMeters) =>
            (row.LapsCompleted + row.LapDistancePercent) * trackLengthMeters;

        /// <summary>
        /// Stores the sector's latest time and lowers its best when the new time is faster or no
        /// best exists yet; sectors outside 1 to 3 are ignored.
        /// </summary>
        private static void AssignSectorTime(CompetitorData data, int sector, float seconds)
        {
            switch (sector)
            {
                case 1:
                    data.SectorTime1 = seconds;
                    if (data.BestSectorTime1 <= 0f || seconds < data.BestSectorTime1)
                    {
                        data.BestSectorTime1 = seconds;
                    }
                    break;
                case 2:
                    data.SectorTime2 = seconds;
                    if (data.BestSectorTime2 <= 0f || seconds < data.BestSectorTime2)
                    {
                        data.BestSectorTime2 = seconds;
                    }
                    break;
                case 3:
                    data.SectorTime3 = seconds;
                    if (data.BestSectorTime3 <= 0f || seconds < data.BestSectorTime3)
                    {
                        data.BestSectorTime3 = seconds;
                    }
                    break;
            }
        }

        /// <summary>
        /// 1-based sector index for a track position: the last ascending boundary
        /// already passed, or 1 when none is.
        /// </summary>
        private static int SectorIndexFor(float[] boundaries, float lapDistPct)
        {
            // Example: boundaries {0, 0.33, 0.66} with 0.5 give sector 2; with {0.33, 0.66}, both
            // 0.1 and 0.5 give 1. Boundaries must be ascending for the last match to be the right
            // sector.
            var sector = 1;
            for (var boundary = 0; boundary < boundaries.Length; boundary++)
            {
                if (lapDistPct >= boundaries[boundary])
                {
                    sector = boundary + 1;
                }
            }

            return sector;
        }

        /// <summary>
        /// Speed in km/h from distance travelled over elapsed session time.
        /// Returns the last known speed when the sample cannot support a division.
        /// </summary>
        private float DeriveSpeed(float previousLapDistPct, float lapDistPct, float previousSessionTime, float sessionTime, float lastKnownSpeed)
        {
            // Without a track length or a previous session time, there is no distance or time base
            // to work from.
            if (_trackLengthMeters <= 0f || previousSessionTime < 0f)
            {
                return lastKnownSpeed;
            }

            var elapsed = sessionTime - previousSessionTime;
            // Steps of zero, steps that go backwards and steps over 5 s all keep the old speed.
            if (elapsed <= 0f || elapsed > MaxPlausibleFrameSeconds)
            {
                return lastKnownSpeed;
            }

            // Example: on a 5000 m track, moving from 0.98 to 0.02 over 4 s wraps to 0.04 lap =
            // 200 m, which is 50 m/s, times 3.6 = 180 km/h.
            var meters = WrapLapFraction(lapDistPct - previousLapDistPct) * _trackLengthMeters;
            // A net backward move over the wrapped distance keeps the old speed rather than
            // reporting a negative one.
            if (meters < 0f)
            {
                return lastKnownSpeed;
            }

            return Math.Clamp(meters / elapsed * 3.6f, 0f, MaxPlausibleSpeedKph);
        }

        private static float PositiveOrZero(float seconds) => seconds > 0f ? seconds : 0f;

        /// <summary>
        /// Sector state. Published sector times are copied; with known sector boundaries
        /// the sector the car was in is timed and banked on the crossing.
        /// </summary>
        private void ApplySectors(CompetitorData data, in CompetitorSample sample)
        {
            // Feed-published times are copied first; a boundary crossing below can then overwrite
            // the time of the sector just left.
            if (sample.SectorTime1 is { } sector1) data.SectorTime1 = sector1;
            if (sample.SectorTime2 is { } sector2) data.SectorTime2 = sector2;
            if (sample.SectorTime3 is { } sector3) data.SectorTime3 = sector3;
            if (sample.BestSectorTime1 is { } bestSector1) data.BestSectorTime1 = bestSector1;
            if (sample.BestSectorTime2 is { } bestSector2) data.BestSectorTime2 = bestSector2;
            if (sample.BestSectorTime3 is { } bestSector3) data.BestSectorTime3 = bestSector3;

            var boundaries = _sectorBoundaries;
            // Timing needs both boundaries and a positive session time. Otherwise the feed's
            // sector is taken when positive, and a zero keeps the old sector.
            if (boundaries is not { Length: > 0 } || sample.SessionTime <= 0f)
            {
                if (sample.CurrentSector > 0)
                {
                    data.CurrentSector = sample.CurrentSector;
                }

                return;
            }

            var sector = SectorIndexFor(boundaries, sample.LapDistancePercent);
            // Nothing is timed until the car enters a different sector.
            if (sector == data.CurrentSector)
            {
                return;
            }

            // The span from entering the previous sector to now is banked for that sector,
            // provided an entry time exists and the span is under 600 s. Example: entering sector
            // 1 at 120.0 s and crossing at 152.4 s banks 32.4 s.
            if (data.CurrentSector > 0 && data.SectorEntrySessionTime >= 0f)
            {
                var seconds = sample.SessionTime - data.SectorEntrySessionTime;
                if (seconds > 0f && seconds < MaxPlausibleLapTime)
                {
                    AssignSectorTime(data, data.CurrentSector, seconds);
                }
            }

            // The entry time is reset on every change, including the first, so the next crossing
            // has a start.
            data.SectorEntrySessionTime = sample.SessionTime;
            data.CurrentSector = sector;
        }

        private void EnsureCapacity(int count)
        {
            if (_ordered.Length >= count)
            {
                return;
            }

            // The arrays are reallocated without copying, since each build refills them. Example:
            // a capacity of 16 with 20 cars grows to 32.
            var capacity = Math.Max(count, _ordered.Length * 2);
            _ordered = new CompetitorData[capacity];
            _sortKeys = new int[capacity];
            _snapshot = new CompetitorEntry[capacity];
        }

        private void OrderByPosition(int count)
        {
            var slot = 0;
            foreach (var data in _competitors.Values)
            {
                _ordered[slot] = data;
                // Cars without a position sort after all positioned cars. Array.Sort reorders
                // _ordered in step with the keys, over the first count slots only; the sort is
                // unstable, so the order among cars with equal keys is not fixed.
                _sortKeys[slot] = data.Position > 0 ? data.Position : int.MaxValue;
                slot++;
            }

            Array.Sort(_sortKeys, _ordered, 0, count);
        }

        /// <summary>
        /// Derives each row's gap to the leader from where the cars are: the distance
        /// behind the leader divided by the leader's reference pace. Rows that published
        /// a gap themselves are left alone.
        /// </summary>
        private void DeriveGapsToLeader(int count)
        {
            if (_trackLengthMeters <= 0f)
            {
                return;
            }

            // The leader is the car last reported in position 1 if it is still tracked, else the
            // first sorted row.
            var leader = FindLeaderRow(count);
            if (leader is null)
            {
                return;
            }

            var referenceLapTime = ReferenceLapTime(leader);
            if (referenceLapTime <= 0f)
            {
                return;
            }

            // Example: a 5000 m track with a leader pace of 100 s gives 50 m/s. With the leader at
            // 10.5 laps (52500 m) and a row at 10.3 laps (51500 m), the row lags 1000 m, so its
            // gap is 20 s. Rows level with or past the leader get 0.
            var metersPerSecond = _trackLengthMeters / referenceLapTime;
            var leaderMeters = TotalDistanceMeters(leader, _trackLengthMeters);
            for (var index = 0; index < count; index++)
            {
                var row = _ordered[index];
                if (row.GapToLeaderPublished)
                {
                    continue;
                }

                var lagMeters = leaderMeters - TotalDistanceMeters(row, _trackLengthMeters);
                row.GapToLeader = lagMeters > 0f ? lagMeters / metersPerSecond : 0f;
            }
        }

        private CompetitorData FindLeaderRow(int count)
        {
            if (_leaderCarId >= 0)
            {
                for (var index = 0; index < count; index++)
                {
                    if (_ordered[index].CarId == _leaderCarId)
                    {
                        return _ordered[index];
                    }
                }
            }

            return count > 0 ? _ordered[0] : null;
        }

        /// <summary>
        /// First pass over the sorted rows fills the shared class buckets and the class
        /// leaders' gaps; the second resolves everyone against them. Assumes overall
        /// position is consistent with per-class ordering the way the feed reports it.
        /// </summary>
        private void BucketClasses(int count)
        {
            _classNames.Clear();
            _classEntryCounts.Clear();
            _classRanks.Clear();
            _classLeaderGaps.Clear();

            // Because rows are in position order, the first row seen in each class fixes that
            // class's leader gap. A null class shares the empty-name bucket.
            for (var index = 0; index < count; index++)
            {
                var row = _ordered[index];
                var className = row.CarClass ?? string.Empty;
                var bucket = _classNames.IndexOf(className);
                if (bucket < 0)
                {
                    _classNames.Add(className);
                    _classEntryCounts.Add(0);
                    _classRanks.Add(0);
                    _classLeaderGaps.Add(row.GapToLeader);
                    bucket = _classNames.Count - 1;
                }

                _classEntryCounts[bucket]++;
            }

            // Ranks count up in position order within each bucket and fill ClassPosition only
            // where the feed gave none. Example: classes A, B, A in that order rank 1, 1, 2.
            for (var index = 0; index < count; index++)
            {
                var row = _ordered[index];
                var bucket = ClassBucketOf(row);
                _classRanks[bucket]++;
                row.ClassEntryCount = _classEntryCounts[bucket];
                if (row.ClassPosition <= 0)
                {
                    row.ClassPosition = _classRanks[bucket];
                }
            }
        }

        private int FindPlayerIndex(int count)
        {
            if (_playerCarId < 0)
            {
                return -1;
            }

            for (var index = 0; index < count; index++)
            {
                if (_ordered[index].CarId == _playerCarId)
                {
                    return index;
                }
            }

            return -1;
        }

        private int ClassBucketOf(CompetitorData row) => _classNames.IndexOf(row.CarClass ?? string.Empty);

        private CompetitorEntry BuildEntry(CompetitorData row, int index, CompetitorData player, float referenceLapTime)
        {
            var bucket = ClassBucketOf(row);
            // The row's gap minus its class leader's gap, so the class leader itself gets 0.
            var gapToClassLeader = bucket >= 0 ? row.GapToLeader - _classLeaderGaps[bucket] : 0f;

            var gapToPlayer = 0f;
            var relativeGap = 0f;
            var relativeDistance = 0f;
            if (player is not null && !ReferenceEquals(player, row))
            {
                // Positive when the row is ahead of the player: a player at 12 s and a row at 8 s
                // give +4.
                gapToPlayer = player.GapToLeader - row.GapToLeader;
                if (_trackLengthMeters > 0f)
                {
                    // Signed on-track distance that ignores laps: a row at 0.05 and a player at
                    // 0.95 on a 5000 m track give +500 m, the row just ahead. RelativeGap then
                    // divides by the player's pace speed, so 5000 m / 100 s = 50 m/s turns 500 m
                    // into 10 s.
                    relativeDistance = WrapLapFraction(row.LapDistancePercent - player.LapDistancePercent) * _trackLengthMeters;
                    if (referenceLapTime > 0f)
                    {
                        // Distance over pace, signed.
                        relativeGap = relativeDistance / (_trackLengthMeters / referenceLapTime);
                    }
                }
            }

            // Cars without a position report their sorted index plus one. The player's own entry
            // keeps all player-relative values at 0.
            return new CompetitorEntry
            {
                CarId = row.CarId,
                IsPlayer = ReferenceEquals(player, row),
                IsConnected = row.IsConnected,
                DriverName = row.DriverName,
                Initials = row.Initials,
                TeamName = row.TeamName,
                CarNumber = row.CarNumber,
                CarModel = row.CarModel,
                ClassName = row.CarClass,
                ClassColor = row.ClassColor,
                ClassEntryCount = row.ClassEntryCount,
                Position = row.Position > 0 ? row.Position : index + 1,
                ClassPosition = row.ClassPosition,
                GapToLeader = row.GapToLeader,
                GapToClassLeader = gapToClassLeader,
                GapToPlayer = gapToPlayer,
                RelativeGap = relativeGap,
                RelativeDistance = relativeDistance,
                BestLapTime = row.BestLapTime,
                LastLapTime = row.LastLapTime,
                CurrentLap = row.CurrentLap,
                LapsCompleted = row.LapsCompleted,
                CurrentSector = row.CurrentSector,
                SectorTime1 = row.SectorTime1,
                SectorTime2 = row.SectorTime2,
                SectorTime3 = row.SectorTime3,
                BestSectorTime1 = row.BestSectorTime1,
                BestSectorTime2 = row.BestSectorTime2,
                BestSectorTime3 = row.BestSectorTime3,
                LapDistancePercent = row.LapDistancePercent,
                WorldPositionX = row.WorldPositionX,
                WorldPositionY = row.WorldPositionY,
                WorldPositionZ = row.WorldPositionZ,
                Speed = row.Speed,
                PitState = row.PitState,
                PitStopCount = row.PitStopCount,
                LapsSincePit = row.LapsSincePitExit,
                OnOutLap = row.LapsSincePitExit == 0,
                FlagState = row.FlagState,
                IRating = row.IRating,
                LicenseString = row.LicenseString,
                LicenseCategory = row.LicenseCategory
            };
        }

        /// <summary>
        /// Summarizes the built entries: the class count (excluding the unnamed bucket), the
        /// fastest best lap overall and in the player's class (ties keep the earlier row), and how
        /// many cars are ahead of and behind the player by position. Without a player, only the
        /// overall fastest is found.
        /// </summary>
        private CompetitorSet BuildSet(int count, CompetitorData player)
        {
            var classCount = 0;
            foreach (var name in _classNames)
            {
                if (name.Length > 0)
                {
                    classCount++;
                }
            }

            // Single pass: fastest-of-set, and the player's cars ahead/behind/class.
            string fastestName = null;
            var fastestTime = 0f;
            string classFastestName = null;
            var classFastestTime = 0f;
            var ahead = 0;
            var behind = 0;
            var aheadInClass = 0;
            var behindInClass = 0;
            var playerBucket = player is not null ? ClassBucketOf(player) : -1;

            for (var index = 0; index < count; index++)
            {
                var entry = _snapshot[index];
                if (entry.BestLapTime > 0f && (fastestTime <= 0f || entry.BestLapTime < fastestTime))
                {
                    fastestTime = entry.BestLapTime;
                    fastestName = entry.DriverName;
                }

                if (player is null)
                {
                    continue;
                }

                // Class membership is read from _ordered, which shares its index with _snapshot.
                var sameClass = playerBucket >= 0 && ClassBucketOf(_ordered[index]) == playerBucket;
                if (sameClass && entry.BestLapTime > 0f && (classFastestTime <= 0f || entry.BestLapTime < classFastestTime))
                {
                    classFastestTime = entry.BestLapTime;
                    classFastestName = entry.DriverName;
                }

                if (entry.IsPlayer)
                {
                    continue;
                }

                // Compares the entry position, which may be the index fallback, with the player's
                // stored Position; cars with an equal position count neither way.
                if (entry.Position < player.Position)
                {
                    ahead++;
                    if (sameClass)
                    {
                        aheadInClass++;
                    }
                }
                else if (entry.Position > player.Position)
                {
                    behind++;
                    if (sameClass)
                    {
                        behindInClass++;
                    }
                }
            }

            // Hands the reused _snapshot buffer and the row count to the set.
            return new CompetitorSet(_snapshot, count)
            {
                ClassCount = classCount,
                PlayerPosition = player?.Position ?? 0,
                PlayerClassPosition = player?.ClassPosition ?? 0,
                PlayerClassEntryCount = player?.ClassEntryCount ?? 0,
                CarsAhead = ahead,
                CarsBehind = behind,
                CarsAheadInClass = aheadInClass,
                CarsBehindInClass = behindInClass,
                BestLapHolderName = fastestName,
                BestLapTime = fastestTime,
                ClassBestLapHolderName = classFastestName,
                ClassBestLapTime = classFastestTime
            };
        }

        /// <summary>
        /// Takes the most recently returned object. The Reset here is needed because ReturnToPool
        /// does not clear objects; an empty pool allocates a new one.
        /// </summary>
        private CompetitorData RentFromPool()
        {
            if (_pool.Count > 0)
            {
                var data = _pool[^1];
                _pool.RemoveAt(_pool.Count - 1);
                data.Reset();
                return data;
            }

            return new CompetitorData();
        }

        private void ReturnToPool(CompetitorData data)
        {
            // Cap pool size to prevent memory bloat
            if (_pool.Count < 64)
            {
                // Once the pool holds 64 spare objects, further returned objects are left to the
                // garbage collector.
                _pool.Add(data);
            }
        }

        private void CleanupStaleEntries(long currentTicks)
        {
            // Remove cars that haven't had data updates in the last 5 seconds.
            lock (_lock)
            {
                // The list is allocated only when something is stale, so the usual per-frame sweep
                // allocates nothing.
                List<int> carsToRemove = null;
                foreach (var (carId, data) in _competitors)
                {
                    if (currentTicks - data.LastUpdateTicks > StaleDataThresholdTicks)
                    {
                        carsToRemove ??= new List<int>();
                        carsToRemove.Add(carId);
                    }
                }

                // Only do work if there are stale entries to remove
                if (carsToRemove is not null)
                {
                    // Removal happens after enumeration, because changing a Dictionary while
                    // enumerating it throws.
                    foreach (var carId in carsToRemove)
                    {
                        if (_competitors.TryGetValue(carId, out var data))
                        {
                            ReturnToPool(data);
                            _competitors.Remove(carId);

                            if (_leaderCarId == carId)
                            {
                                _leaderCarId = -1; // Will be reassigned on next update
                            }
                        }
                    }
                }
            }
        }
    }
}
