using SimOs.Core.GameTelemetry.Consumables;
using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Models;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Owns the per-session strategy engine: fuel-strategy calculator, consumable tracker,
/// lap-transition logic, and session-detection heuristics.
///
/// Also manages an object pool for <see cref="TelemetryData"/> instances so that the
/// hot path (telemetry pump → controller → dashboard) avoids per-frame GC allocation.
/// </summary>
public sealed class TelemetryProcessor
{
	// ── Telemetry object pool ───────────────────────────────────────────────
	// The hot path allocates one TelemetryData per 60–100 Hz frame. Pooling
	// eliminates the Gen 0 GC pressure that otherwise causes periodic micro-hitches
	// during long sessions. Thread-safe via ConcurrentBag.
	private const int PoolSize = 4;

	// ── Session tracking ────────────────────────────────────────────────────
	private int _lastLapNumber;
	/// <summary>
	/// Last averaged fuel-per-lap from the ring buffer. It is 0 until the first accepted lap
	/// sample, and Reset() puts it back to 0.
	/// </summary>
	private float _cachedFuelPerLap;
	private const int FuelSampleCount = 5;
	// Ring buffer of last N lap fuel deltas for stable averaging.
	// Filters out incomplete-lap glitches, refuels, and format/track changes.
	private readonly float[] _fuelPerLapSamples = new float[FuelSampleCount];
	/// <summary>
	/// A lap is sampled only if its fuel delta is above this and below FuelCapacity. A refuel gives
	/// a negative delta and is rejected.
	/// </summary>
	private const float MinFuelDeltaThreshold = 0.001f; // below this is noise
	private int _fuelSampleIndex;
	/// <summary>
	/// Number of valid slots in _fuelPerLapSamples, capped at FuelSampleCount. The average divides
	/// by this, never by the array length, so a partly filled buffer is not diluted by zeros.
	/// </summary>
	private int _fuelSampleCount;
	private float _fuelAtLapStart;
	private int _stintLapCount;
	private bool _prevInPitLane;
	private float _lastLapDistPct;
	private readonly LapCoverage _lapCoverage = new ();

	// ── Estimated-lap-time tracking ─────────────────────────────────────────
	private long _lapStartTicks;
	private TimeSpan _lapStartSessionTime;

	// ── Session properties ──────────────────────────────────────────────────
	private TimeSpan _sectorStartTime;
	private float _prevSpeed;
	private float _prevRpm;
	private TimeSpan _prevSessionTime;
	private long _lastProcessTicks;
	private float _smoothedDeltaTime;

	public FuelStrategyCalculator FuelStrategy { get; }
	private readonly ConsumableTracker _consumables = new ();
	private readonly ConcurrentBag<TelemetryData> _pool = new ();

	// Session-identity + lap-settling state. These guard two things the simulators
	// glitch on: (1) a SimId/track/car/format change is a brand-new stint even if
	// CurrentLap resets upward, and (2) a driver swap or pit reconnect can flip
	// CurrentLap downward for a frame or two before stabilising.
	private string? _sessionSimId;
	private string? _sessionTrackId;
	private string? _sessionCarPath;
	private string? _sessionType;

	// The lap the session is considered to be on. Raw lap counts are smoothed against
	// this so a transient downward blip is ignored rather than treated as a new lap.
	private int _settledLap;

	// How many consecutive frames CurrentLap has been lower than the settled lap.
	// A lower lap must persist for LapRestartConfirmFrames before it is accepted as a
	// genuine backwards lap count (driver swap / reconnect mid-stint).
	private int _lowerLapFrames;
	/// <summary>
	/// With 3, a lower lap is held on the first two frames. It is accepted on the third consecutive
	/// frame, in both IsNewSession and TrackSession.
	/// </summary>
	private const int LapRestartConfirmFrames = 3;

	public TelemetryProcessor()
		: this(new FuelStrategyCalculator(null))
	{
	}

	internal TelemetryProcessor(FuelStrategyCalculator fuelStrategy)
	{
		FuelStrategy = fuelStrategy;

		// Seed the pool with pre-allocated instances so the first frames don't allocate.
		for (int i = 0; i < PoolSize; i++)
			_pool.Add(new TelemetryData());

		_lastProcessTicks = Stopwatch.GetTimestamp();
	}

	// ────────────────────────────────────────────────────────────────────────
	// Object pool
	// ────────────────────────────────────────────────────────────────────────

	/// <summary>
	/// Rent a cleared <see cref="TelemetryData"/> from the pool. The caller may
	/// mutate every field; the instance must eventually be returned via
	/// <see cref="Return"/>. Unreturned instances are simply garbage-collected.
	/// </summary>
	public TelemetryData Rent()
	{
		// ConcurrentBag order is unspecified, so any pooled instance may come back. Every field is
		// cleared before use either way.
		if (_pool.TryTake(out TelemetryData? data))
		{
			ResetTelemetryData(data);
			return data;
		}

		// Pool exhausted — allocate a fresh one (will be returned later if there's room).
		data = new TelemetryData();
		// A fresh instance is still reset because ResetTelemetryData sets non-default values such
		// as IsNull = true, FuelMult = 1 and IsCleanLap = true.
		ResetTelemetryData(data);
		return data;
	}

	/// <summary>
	/// Return a <see cref="TelemetryData"/> to the pool for reuse. The caller must
	/// not access the instance after this call.
	/// </summary>
	public void Return(TelemetryData data)
	{
		// Return to pool if there's room. If the pool is full we simply let the
		// instance be GC'd — that's safe and avoids unbounded memory growth.
		if (_pool.Count < PoolSize * 2)
			_pool.Add(data);
	}


	public void Process(TelemetryData data)
	{
		// Rented frames start with IsNull = true. A frame the source never filled is therefore
		// skipped without touching any state.
		if (data.IsNull) return;

		// Self-time the inter-frame interval from the performance counter
		// rather than trusting the frame's SessionTimeDelta.
		long now = Stopwatch.GetTimestamp();
		// Tick difference divided by ticks per second gives seconds. For example, 166,667 ticks at
		// 10 MHz gives about 0.0167 s.
		float rawDelta = (float)(now - _lastProcessTicks) / Stopwatch.Frequency;
		_lastProcessTicks = now;

		// Exponential moving average (90/10) absorbs timer jitter.
		_smoothedDeltaTime = _smoothedDeltaTime * 0.9f + rawDelta * 0.1f;

		// Normalise percentage-scaled BrakeBias values to a fraction.
		if (data.BrakeBias > 1.0f)
			data.BrakeBias /= 100.0f;

		// Reset per-session state when the sim, track, car, or session format
		// changes, or when a new race restarts the lap counter early.
		if (IsNewSession(data))
			Reset();

		// Cache the session identity and settle the lap count BEFORE lap tracking,
		// so a transient lower lap doesn't fire a false lap transition.
		TrackSession(data);
		// Order matters. CalculateFuelMetrics and CalculateEstimatedLapTime compare against the
		// previous _lastLapNumber, and TrackLapTransition then overwrites it for the next frame.
		CalculateFuelMetrics(data);
		CalculateEstimatedLapTime(data);
		TrackLapTransition(data);

		_consumables.Process(data);

		// Update the fuel strategy calculator with session boundary information.
		FuelStrategy.UpdateSessionPhase(data.SessionType);

		// Pass the processed telemetry data to the fuel strategy calculator
		FuelStrategy.ProcessTelemetry(data);

		// Store values for next frame's calculations
		_prevSpeed = data.Speed;
		_prevRpm = data.Rpm;
		_prevSessionTime = data.SessionTime;
		_lastLapDistPct = data.LapDistancePercent;
	}

	/// <summary>True when both values are known and they differ.</summary>
	private static bool Differs(string? known, string? current) =>
		!string.IsNullOrEmpty(known) &&
		!string.IsNullOrEmpty(current) &&
		!string.Equals(known, current, StringComparison.Ordinal);

	/// <summary>Adopt the current value unless it is empty (a transient stream gap).</summary>
	private static string? KeepKnown(string? known, string? current) =>
		string.IsNullOrEmpty(current) ? known : current;

	/// <summary>
	/// A new session has begun when the sim, track, car, or session format changes,
	/// or when a new race restarts the lap counter early (CurrentLap drops to 0–1).
	/// </summary>
	private bool IsNewSession(TelemetryData data)
	{
		// An empty or null value on either side never counts as a change. A frame missing its
		// identity fields therefore cannot trigger Reset().
		if (Differs(_sessionSimId, data.SimId) ||
			Differs(_sessionTrackId, data.TrackId) ||
			Differs(_sessionCarPath, data.CarPath) ||
			Differs(_sessionType, data.SessionType))
			return true;

		// Lap count restarted at (or below) 1: a genuinely new stint rather than a
		// single-frame glitch. A driver swap or reconnect flips the counter back down
		// for only a frame or two, so it is confirmed over several consecutive frames
		// before being accepted as a new session.
		return data.CurrentLap < _settledLap && data.CurrentLap <= 1
			&& _lowerLapFrames + 1 >= LapRestartConfirmFrames;
	}

	/// <summary>
	/// Cache the session's identity so a change can be detected next frame, and smooth
	/// the lap count against the settled lap.
	///
	/// Telemetry streams glitch: a dropped packet or a mid-stint driver swap / pit
	/// reconnect can report a LOWER CurrentLap for a frame or two, which would otherwise
	/// look like a new stint and wipe the fuel history. A lap number lower than the
	/// settled lap does not advance for a few consecutive frames, so a transition is
	/// fired only once it is genuine.
	/// </summary>
	private void TrackSession(TelemetryData data)
	{
		_sessionSimId = KeepKnown(_sessionSimId, data.SimId);
		_sessionTrackId = KeepKnown(_sessionTrackId, data.TrackId);
		_sessionCarPath = KeepKnown(_sessionCarPath, data.CarPath);
		_sessionType = KeepKnown(_sessionType, data.SessionType);

		// Equal laps also land here, so a steady lap count clears any partial debounce count.
		if (data.CurrentLap >= _settledLap)
		{
			// Forward progress (or an in-lap count): accept it and reset the debounce.
			_settledLap = data.CurrentLap;
			_lowerLapFrames = 0;
			return;
		}

		// The streamed lap went backwards — possibly a one-frame glitch. Count how long
		// it has persisted before accepting it as a genuine driver-swap / reconnect.
		_lowerLapFrames++;

		if (_lowerLapFrames >= LapRestartConfirmFrames)
		{
			// A sustained lower lap is a real swap/reconnect: follow it.
			_settledLap = data.CurrentLap;
			_lowerLapFrames = 0;
			return;
		}

		// Transient glitch: hold the settled lap so no phantom transition occurs.
		data.CurrentLap = _settledLap;
	}

	private void CalculateFuelMetrics(TelemetryData data)
	{
		// Apply cached fuel-per-lap when the current frame has no data available.
		if (data.FuelPerLap <= 0 && _cachedFuelPerLap > 0)
			data.FuelPerLap = _cachedFuelPerLap;

		// Only filled when the sim gave none. For example, 42 L at 2.8 L/lap gives 15 laps. Zero
		// FuelPerLap is excluded to avoid dividing by zero.
		if (data.FuelLapsRemaining <= 0 && data.FuelPerLap > 0 && data.FuelLevel > 0)
			data.FuelLapsRemaining = data.FuelLevel / data.FuelPerLap;

		// Advance distance-coverage tracking BEFORE the lap-transition block so the
		// at-lap-end check below sees coverage through the finish line.
		_lapCoverage.Advance(data.LapDistancePercent);

		// Detect lap completion to calculate and smooth fuel per lap.
		if (data.CurrentLap > _lastLapNumber && data.CurrentLap > 1)
		{
			// Positive when fuel was burned. After a refuel the level rises above the lap-start
			// value and the delta goes negative.
			var fuelDelta = _fuelAtLapStart - data.FuelLevel;

			// Only record a sample for a fully COMPLETED lap. A pit-exit / pit-return lap is
			// driven incompletely (the lap counter can still advance on a pit cycle) and uses
			// pit fuel — feeding it in skews the per-lap rate. The coverage check rejects
			// those incomplete laps outright.
			if (_lapCoverage.IsComplete && fuelDelta > MinFuelDeltaThreshold && fuelDelta < data.FuelCapacity)
			{
				// Record this lap's fuel delta in the ring buffer.
				_fuelPerLapSamples[_fuelSampleIndex] = fuelDelta;
				// The index wraps modulo 5, so the sixth sample overwrites the oldest one.
				_fuelSampleIndex = (_fuelSampleIndex + 1) % FuelSampleCount;
				if (_fuelSampleCount < FuelSampleCount)
					_fuelSampleCount++;

				// Compute the average from all available samples.
				var sum = 0f;
				for (var i = 0; i < _fuelSampleCount; i++)
					sum += _fuelPerLapSamples[i];

				// For example, samples 2.8, 2.9 and 3.0 average to 2.9 L/lap. _fuelSampleCount is
				// at least 1 here, so there is no division by zero.
				_cachedFuelPerLap = sum / _fuelSampleCount;

				// Apply immediately if the sim doesn't provide FuelPerLap.
				if (data.FuelPerLap <= 0)
				{
					data.FuelPerLap = _cachedFuelPerLap;
					data.FuelLapsRemaining = data.FuelLevel / _cachedFuelPerLap;
				}
			}

			// Always reset the lap-start reference, even when this lap was excluded —
			// otherwise pit-stop / reset delta calcs run against a stale reference and
			// poison the data for the whole lap.
			_fuelAtLapStart = data.FuelLevel;
		}
		else if (data.CurrentLap == 1 && _lastLapNumber == 0)
		{
			// First lap of the session — establish the fuel baseline.
			_fuelAtLapStart = data.FuelLevel;
		}

		// Lap-start reset for coverage detection — only when the lap number changes.
		// The _lastLapNumber update happens later in TrackLapTransition, so the
		// comparison here reads the OLD value and detects the change correctly.
		if (data.CurrentLap != _lastLapNumber)
			_lapCoverage.BeginLap(data.LapDistancePercent);
	}

	/// <summary>
	/// Calculate estimated lap time or delta to best lap when sim provides partial data.
	///
	/// When DeltaToBest is available, <c>EstimatedLapTime = BestLapTime + DeltaToBest</c>
	/// gives a stable estimate for the full lap. When DeltaToBest is unavailable
	/// (sim doesn't support it or a frame is missing), falls back to extrapolating
	/// from the elapsed-lap-distance ratio — less stable early in a lap, so only
	/// used once past 10% of lap distance.
	///
	/// Also computes DeltaToBest from the same reference when the sim doesn't
	/// provide it directly.
	/// </summary>
	private void CalculateEstimatedLapTime(TelemetryData data)
	{
		// If EstimatedLapTime isn't provided by the sim, calculate a simple estimation
		if (data.EstimatedLapTime == TimeSpan.Zero && data.BestLapTime > TimeSpan.Zero)
		{
			// Simple estimation based on current progress and best lap time
			if (data.DeltaToBest != TimeSpan.Zero)
			{
				// If we have delta to best, we can estimate current lap time
				data.EstimatedLapTime = data.BestLapTime + data.DeltaToBest;
			}
			else if (data.CurrentLapTime > TimeSpan.Zero && data.LapDistancePercent > 0.1f)
			{
				// Extrapolate based on progress (less accurate early in lap)
				var estimatedFromProgress = data.CurrentLapTime.TotalSeconds / data.LapDistancePercent;
				// For example, 30 s at 25% of the lap extrapolates to 120 s. The >0.1 guard keeps
				// the divisor away from zero.
				data.EstimatedLapTime = TimeSpan.FromSeconds(estimatedFromProgress);
			}
		}

		// Calculate delta to best if not provided by sim
		if (data.DeltaToBest == TimeSpan.Zero && data.BestLapTime > TimeSpan.Zero &&
			data.CurrentLapTime > TimeSpan.Zero && data.LapDistancePercent > 0.05f)
		{
			// Simple delta calculation based on progress
			var expectedTime = data.BestLapTime.TotalSeconds * data.LapDistancePercent;
			// For example, with a 100 s best lap at 40%, 41.5 s elapsed gives a delta of +1.5 s.
			var deltaSeconds = data.CurrentLapTime.TotalSeconds - expectedTime;
			data.DeltaToBest = TimeSpan.FromSeconds(deltaSeconds);
		}
	}

	/// <summary>
	/// Must run after CalculateFuelMetrics, because this is where _lastLapNumber is advanced.
	/// </summary>
	private void TrackLapTransition(TelemetryData data)
	{
		// Pit-stop stint reset: leaving the pit lane starts a new stint; otherwise
		// each completed lap counts towards the current stint.
		if (_prevInPitLane && !data.InPitLane)
			_stintLapCount = 0;
		else if (data.CurrentLap > _lastLapNumber && _lastLapNumber > 0)
			_stintLapCount++;

		_prevInPitLane = data.InPitLane;
		data.StintLapCount = _stintLapCount;

		// Check for new lap
		if (data.CurrentLap != _lastLapNumber)
		{
			// Note: _fuelAtLapStart, _lapCoverage.BeginLap, and the CurrentLap==1
			// fallback are all handled inside CalculateFuelMetrics above, so we do
			// not duplicate them here.

			_lastLapNumber = data.CurrentLap;
			_lapStartTicks = Stopwatch.GetTimestamp();
			_lapStartSessionTime = data.SessionTime;
			_sectorStartTime = data.SessionTime;
		}

		// Check for sector transitions (simplified - you'd need track-specific sector data)
		if (data.LapDistancePercent < 0.1f && _lastLapDistPct > 0.9f)
		{
			// Crossed start/finish line - new sector
			_sectorStartTime = data.SessionTime;
		}
	}

	public void Reset()
	{
		// Reset fuel tracking
		_lastLapNumber = 0;
		_stintLapCount = 0;
		_prevInPitLane = false;
		_sessionSimId = null;
		_sessionTrackId = null;
		_sessionCarPath = null;
		_sessionType = null;
		_settledLap = 0;
		_lowerLapFrames = 0;
		_fuelAtLapStart = 0.0f;

		// Reset lap time tracking
		_lapStartTicks = 0;
		_lapStartSessionTime = TimeSpan.Zero;

		// Reset fuel smoothing buffer
		_fuelSampleIndex = 0;
		_fuelSampleCount = 0;
		_cachedFuelPerLap = 0f;

		// Reset session tracking
		_lastLapDistPct = 0.0f;
		_sectorStartTime = TimeSpan.Zero;
		_prevSpeed = 0f;
		_prevRpm = 0f;
		_prevSessionTime = TimeSpan.Zero;

		_smoothedDeltaTime = 0f;
		// The clock is re-based to now, so the next frame's raw delta excludes the time before the
		// reset.
		_lastProcessTicks = Stopwatch.GetTimestamp();

		// Clear fuel samples and coverage state
		Array.Clear(_fuelPerLapSamples, 0, _fuelPerLapSamples.Length);
		_lapCoverage.Reset();

		// Reset fuel strategy calculator
		FuelStrategy.Reset();
		_consumables.Reset();
	}

	// ────────────────────────────────────────────────────────────────────────
	// Pool reset — clears all state before returning to pool or reusing
	// ────────────────────────────────────────────────────────────────────────

	/// <summary>
	/// Reset every mutable property on the telemetry data instance to its
	/// zero/empty default so no stale frame data leaks between reuse cycles.
	/// </summary>
	private static void ResetTelemetryData(TelemetryData data)
	{
		data.Speed = 0f;
		data.SpeedUnitOfMeasurement = null;
		data.Gear = 0;
		data.Rpm = 0f;
		data.MaxRpm = 0f;
		data.ThrottlePercentage = 0f;
		data.BrakePercentage = 0f;
		data.ClutchPercentage = 0f;
		data.SteeringAngle = 0f;
		// Stays true until the producer fills the frame, so Process ignores a rented frame that
		// was never populated.
		data.IsNull = true;
		data.IsPaused = false;
		data.DrivingState = default;
		data.SessionTime = TimeSpan.Zero;
		data.SessionTimeDelta = TimeSpan.Zero;
		data.ElapsedTime = TimeSpan.Zero;
		data.ElapsedTimeDelta = TimeSpan.Zero;
		data.SimId = null;
		data.CarName = null;
		data.CarNameShort = null;
		data.CarPath = null;
		data.SimBuild = null;
		data.BopSpec = null;
		data.Position = 0;
		data.TotalCars = 0;
		data.ClassPosition = 0;
		data.TotalCarsInClass = 0;
		data.CurrentLap = 0;
		data.TotalLaps = 0;
		data.LapDistancePercent = 0f;
		data.CurrentLapTime = TimeSpan.Zero;
		data.LastLapTime = TimeSpan.Zero;
		data.BestLapTime = TimeSpan.Zero;
		data.DeltaToBest = TimeSpan.Zero;
		data.GapAhead = TimeSpan.Zero;
		data.GapBehind = TimeSpan.Zero;
		data.EstimatedLapTime = TimeSpan.Zero;
		data.FuelLevel = 0f;
		data.FuelCapacity = 0f;
		// Multipliers reset to 1, not 0, so anything scaling by them does not zero out.
		data.FuelMult = 1;
		data.FuelPerLap = 0f;
		data.FuelUsedLastLap = 0f;
		data.FuelLapsRemaining = 0f;
		data.TireMult = 1;
		data.EnergyDeployState = 0;
		data.VirtualEnergyLevel = 0f;
		data.EnergyLapsRemaining = 0f;
		data.EnergyPerLapPercent = 0f;
		data.TireLapsRemaining = 0f;
		data.TireLifeRemaining = 0f;
		data.FuelConsumable = null;
		data.EnergyConsumable = null;
		data.TireConsumable = null;
		data.VirtualEnergyConsumable = null;
		data.WaterTemp = 0f;
		data.OilTemp = 0f;
		data.OilPressure = 0f;
		data.TireTempFrontLeft = 0f;
		data.TireTempFrontRight = 0f;
		data.TireTempRearLeft = 0f;
		data.TireTempRearRight = 0f;
		data.TireWearFrontLeft = 0f;
		data.TireWearFrontRight = 0f;
		data.TireWearRearLeft = 0f;
		data.TireWearRearRight = 0f;
		data.TireCompound = null;
		data.BrakeTempFrontLeft = 0f;
		data.BrakeTempFrontRight = 0f;
		data.BrakeTempRearLeft = 0f;
		data.BrakeTempRearRight = 0f;
		// Process rescales BrakeBias on each call when it is above 1, so it must start at 0 for
		// every reuse.
		data.BrakeBias = 0f;
		data.FlagGreen = false;
		data.FlagYellow = false;
		data.FlagBlue = false;
		data.FlagWhite = false;
		data.FlagCheckered = false;
		data.FlagBlack = false;
		data.FlagDisqualification = false;
		data.FlagDebris = false;
		data.FlagRed = false;
		data.FlagOrange = false;
		data.YellowFlagSector = 0;
		data.PitLimiterActive = false;
		data.PitSpeedLimit = 0f;
		data.InPitLane = false;
		data.InPitBox = false;
		data.PitStopCount = 0;
		data.PitWindowOpen = false;
		data.PitStopRequired = false;
		data.AbsActive = false;
		data.TractionControlActive = false;
		data.AbsEnabled = false;
		data.TractionControlEnabled = false;
		data.TractionControlLevel = 0;
		data.AbsLevel = 0;
		data.DrsAvailable = false;
		data.DrsActive = false;
		data.ErsDeployMode = 0;
		data.ErsBatteryPercent = 0f;
		data.EngineMap = 0;
		data.IncidentCount = 0;
		data.IncidentLimit = 0;
		data.Penalties = 0;
		data.EngineWarning = false;
		data.LowFuelWarning = false;
		data.HeadlightsOn = false;
		data.EngineRunning = false;
		data.StarterEngaged = false;
		data.SessionTimeRemaining = 0f;
		data.SessionDuration = 0f;
		data.IsTimedRace = false;
		data.SessionType = null;
		data.LeaderCarId = 0;
		data.LeaderCurrentLap = 0;
		data.LeaderLapDistancePercent = 0f;
		data.LeaderBestLapTime = TimeSpan.Zero;
		data.LeaderLastLapTime = TimeSpan.Zero;
		data.GapToLeader = 0f;
		data.PlayerCarId = 0;
		data.FuelToFinish = 0f;
		data.FuelDelta = 0f;
		data.ExtraLapProbability = 0f;
		data.ExtraLapLikely = false;
		data.EstimatedLapsRemaining = 0;
		// Defaults to a clean lap. Something has to mark the lap as not clean explicitly.
		data.IsCleanLap = true;
	}
}
