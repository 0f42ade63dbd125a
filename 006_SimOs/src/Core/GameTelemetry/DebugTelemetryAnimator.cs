using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Animates debug telemetry to simulate various driving scenarios.
/// Useful for testing LED profiles and telemetry displays without an actual game.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Private fields use lowercase convention")]
public sealed class DebugTelemetryAnimator : IDisposable
{
    // Porsche 992R GT3: gear → top speed (km/h), at 8800 RPM redline.
    private static readonly float[] GearTopSpeed = [0f, 95f, 135f, 178f, 222f, 262f, 295f];

    private static readonly float[] DefaultGearRedline = [0f, 8834f, 8823f, 8815f, 8785f, 8777f, 9200f];
    private float[] _gearRedline = DefaultGearRedline;

    private static readonly float[] DefaultGearShiftUp = [0f, 8110f, 8365f, 8525f, 8605f, 8678f, 9135f];
    private float[] _gearShiftUp = DefaultGearShiftUp;

    private int _maxGear = DefaultGearRedline.Length - 1;

    private const float IdleRpm = 1000f;

    private const string CarSimId = "iracing";
    private const string CarId = "porsche992rgt3";

    private readonly DebugTelemetryApi _api;
    private readonly ILoggerAdapter<DebugTelemetryAnimator> _logger;
    private readonly LovelyCarDataProfileLoader? _profileLoader;

    private Task? _animationTask;
    private CancellationTokenSource? _cts;

    // Transient-gear state — animation-private (not LatestTelemetry fields).
    private int _animGear;
    private int _blipFramesRemaining;
    private float _blipPeakRpm;
    private float _blipStartRpm;
    private float _blipTargetRpm;
    private int _neutralFramesRemaining;

    // Lap simulation timeline position (ticks) and resume bookmarks — see SeekLap/ResumeLapSimulation.
    private long _lapPositionTicks;
    private int _resumeStepIndex;
    private int _resumeFrameIndex;

    // Blip and neutral timing (in frames at ~60 fps → convert to ms via Stopwatch/Delay)
    private const int BlipDurationFrames = 6;
    private const int ShiftNeutralFrames = 12;

    // Fraction of the start→end pedal span applied linearly; the rest holds the
    // end value, so pedal-up phases still land at 0 even with a 0 → 1 travel span.
    private const float PedalApplicationFraction = 0.4f;

    private static readonly LapStep[] LapSteps =
    [
        new(LapStepKind.Idle, 0f, 0f, 0f, 0f, 0f, 0f, 1500, 3500f, 1f),
        new(LapStepKind.Launch, 0f, 35f, 0.1f, 0.8f, 0f, 0f, 1500, 3500f, 1f),
        new(LapStepKind.Drive, 35f, 200f, 0.8f, 1f, 0f, 0f, 7000, 3500f, 0.55f),
        new(LapStepKind.Drive, 200f, 195f, 1f, 0f, 0f, 0f, 500, 3500f, 1f),
        new(LapStepKind.Drive, 195f, 90f, 0f, 0f, 1f, 0.35f, 2500, 4000f, 0.6f),
        new(LapStepKind.Drive, 90f, 78f, 0f, 0.15f, 0.35f, 0f, 1500, 2500f, 1f),
        new(LapStepKind.Drive, 78f, 100f, 0.15f, 0.65f, 0f, 0f, 1500, 3500f, 1f),
        new(LapStepKind.Drive, 100f, 165f, 0.65f, 1f, 0f, 0f, 3000, 3500f, 0.55f),
        new(LapStepKind.Drive, 165f, 215f, 1f, 1f, 0f, 0f, 2500, 3500f, 0.55f),
        new(LapStepKind.Drive, 215f, 125f, 1f, 0f, 0f, 0.75f, 1500, 4000f, 0.6f),
        new(LapStepKind.Drive, 125f, 115f, 0f, 0.25f, 0.2f, 0f, 800, 2500f, 1f),
        new(LapStepKind.Drive, 115f, 130f, 0.25f, 0.7f, 0f, 0f, 800, 2500f, 1f),
        new(LapStepKind.Drive, 130f, 180f, 0.7f, 1f, 0f, 0f, 2500, 3500f, 0.55f),
        new(LapStepKind.Drive, 180f, 285f, 1f, 1f, 0f, 0f, 6500, 3500f, 0.55f),
        new(LapStepKind.Drive, 285f, 278f, 1f, 0.5f, 0f, 0f, 400, 3500f, 1f),
        new(LapStepKind.Drive, 278f, 282f, 0.5f, 1f, 0f, 0f, 400, 3500f, 1f),
        new(LapStepKind.Drive, 282f, 70f, 0f, 0f, 1f, 0.3f, 3500, 4000f, 0.6f),
        new(LapStepKind.Drive, 70f, 48f, 0f, 0f, 0.3f, 0f, 1500, 2500f, 1f),
        new(LapStepKind.Drive, 48f, 52f, 0f, 0.2f, 0f, 0f, 1500, 2500f, 1f),
        new(LapStepKind.Drive, 52f, 85f, 0.2f, 0.65f, 0f, 0f, 2000, 3500f, 0.55f),
        new(LapStepKind.Drive, 85f, 115f, 0.65f, 0.9f, 0f, 0f, 2000, 3500f, 0.55f),
        new(LapStepKind.Drive, 115f, 172f, 0.9f, 1f, 0f, 0f, 3000, 3500f, 0.55f),
        new(LapStepKind.Drive, 172f, 162f, 1f, 0.4f, 0f, 0.1f, 800, 2500f, 1f),
        new(LapStepKind.Drive, 162f, 168f, 0.4f, 0.85f, 0.1f, 0f, 1200, 2500f, 1f),
        new(LapStepKind.Drive, 168f, 182f, 0.85f, 1f, 0f, 0f, 1000, 3500f, 1f),
        new(LapStepKind.Drive, 182f, 285f, 1f, 1f, 0f, 0f, 7000, 3500f, 0.55f),
        new(LapStepKind.Drive, 285f, 290f, 1f, 1f, 0f, 0f, 2000, 3500f, 0.55f),
        new(LapStepKind.Hold, 0f, 0f, 0f, 0f, 0f, 0f, 300, 3500f, 1f),
    ];

    public DebugTelemetryAnimator(
        [FromKeyedServices("Debug")] IGameTelemetryApi api,
        ILoggerAdapter<DebugTelemetryAnimator> logger,
        LovelyCarDataProfileLoader? profileLoader = null)
    {
        _api = (DebugTelemetryApi)(api ?? throw new ArgumentNullException(nameof(api)));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _profileLoader = profileLoader;
    }

    /// <summary>
    /// Frame rate for animations. Default is 60 FPS.
    /// Lower values (10) reduce CPU usage. </summary>
    public int FrameRate { get; set; } = 60;

    public bool IsAnimating => _animationTask != null && !_animationTask.IsCompleted;

    /// <summary>Combined duration of the scripted lap. Empty if no steps defined.</summary>
    public TimeSpan LapDuration
    {
        get
        {
            var frameRate = FrameRate;
            long ticks = 0;
            foreach (var step in LapSteps)
            {
                // Each step emits FrameCount(...) + 1 frames (from 0 through frames inclusive),
                // and RunLapSimulation delays once after each emitted frame — so the delay
                // count matches the emitted-frame count, not the nominal duration.
                ticks += (FrameCount(step.DurationMs, frameRate) + 1) * FrameDelayTicks(frameRate);
            }

            return TimeSpan.FromTicks(ticks);
        }
    }

    /// <summary>Lap position reached by the scripted simulation. Safe to read from any thread.</summary>
    public TimeSpan LapPosition => TimeSpan.FromTicks(Interlocked.Read(ref _lapPositionTicks));

    public void Dispose()
    {
        StopAnimation();
    }

    /// <summary>Convert a speed (km/h) to RPM using the current car's redline map.</summary>
    private float SpeedToRpm(float speed, int gear)
    {
        // Gear 0 or any gear above the loaded map reads as idle, which also stops the downshift
        // loop at gear 1.
        if (gear < 1 || gear > _maxGear) return IdleRpm;
        // Clamp keeps standstill at idle and caps overspeed at the gear's redline; 95 km/h in gear
        // 1 maps to 8834 rpm with the defaults.
        return Math.Clamp(
            (speed / GearTopSpeed[gear]) * _gearRedline[gear],
            IdleRpm,
            _gearRedline[gear]);
    }

    /// <summary>
    /// Pedal travel under the application-fraction model: pressing linearly over the first 40%
    /// of the phase, then holding the end value until the phase hands over to the next one.
    /// </summary>
    private static float PedalTravel(float start, float end, float t)
    {
        // Only applied pedals travel over the phase fraction; a phase that releases
        // a pedal uses t directly so the full end value is always reached.
        var travel = end >= start ? Math.Clamp(t / PedalApplicationFraction, 0f, 1f) : t;
        return start + (end - start) * travel;
    }

    /// <summary>
    /// At least one frame, so t = frame / frames never divides by zero; 1500 ms at 60 fps gives 90.
    /// </summary>
    private static int FrameCount(int durationMs, int frameRate) =>
        Math.Max(1, durationMs * frameRate / 1000);

    /// <summary>
    /// Millisecond delay per animation frame, truncated to whole milliseconds.
    /// </summary>
    private static int FrameDelayMs(int frameRate) => 1000 / frameRate;

    private static long FrameDelayTicks(int frameRate) => FrameDelayMs(frameRate) * TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// Upshifts while the speed is near the current gear's redline, downshifts
    /// while below shiftDownRpm, and publishes the transient '_ ' neutral frame
    /// during each shift's 12-frame window.
    /// </summary>
    /// <param name="speed">Current speed in km/h.</param>
    /// <param name="shiftDownRpm">RPM below which the gear drops one step. Call sites used 2500–4000.</param>
    private void UpdateGearAndRpm(float speed, float shiftDownRpm = 3500f)
    {
        var previousGear = _animGear;

        // Shift up when near redline
        while (_animGear < _maxGear
            && SpeedToRpm(speed, _animGear) >= _gearShiftUp[_animGear])
            _animGear++;

        // Downshift while below the shift-down threshold
        while (_animGear > 1
            && SpeedToRpm(speed, _animGear) <= shiftDownRpm)
            _animGear--;

        // Detect gear change and start transient
        if (_animGear != previousGear && previousGear > 0 && _animGear > 0)
        {
            _neutralFramesRemaining = ShiftNeutralFrames;
        }

        // Neutral during shift window
        if (_neutralFramesRemaining > 0)
        {
            _api.Gear = 0;
            _neutralFramesRemaining--;
        }
        else
        {
            _api.Gear = _animGear;
        }

        // Compute target RPM from speed
        var targetRpm = SpeedToRpm(speed, _animGear);

        // Detect a shift completion to start the blip
        if (_animGear < previousGear) // Downshift
        {
            // A downshift during a running blip starts from the currently shown RPM so the needle
            // does not jump back.
            _blipStartRpm = _blipFramesRemaining > 0
                ? _api.Rpm
                : SpeedToRpm(speed, previousGear);
            // Example: a 5000 rpm target peaks at 5350 rpm.
            _blipPeakRpm = targetRpm * 1.07f; // 7% above target
            _blipTargetRpm = targetRpm;
            _blipFramesRemaining = BlipDurationFrames;
        }

        // Apply blip interpolation if active
        if (_blipFramesRemaining > 0)
        {
            // With 6 frames t runs 0, 1/6 … 5/6, so the rise covers two frames and the settle
            // four; the last frame reaches 5/6 of the way and the next frame writes the target
            // directly.
            var t = 1f - (float)_blipFramesRemaining / BlipDurationFrames;
            if (t < 0.33f)
            {
                // First 33%: rise from previous RPM to peak
                var tNorm = t / 0.33f;
                _api.Rpm = _blipStartRpm + ((_blipPeakRpm - _blipStartRpm) * tNorm);
            }
            else
            {
                // Last 67%: settle from peak to target
                var tNorm = (t - 0.33f) / 0.67f;
                _api.Rpm = _blipPeakRpm + ((_blipTargetRpm - _blipPeakRpm) * tNorm);
            }

            _blipFramesRemaining--;
        }
        else
        {
            _api.Rpm = targetRpm;
        }
    }

    private void SetCarIdentity()
    {
        _api.SimId = CarSimId;
        _api.CarPath = CarId;
        _api.CarName = "Porsche 992R GT3";
        ApplyCarProfile();
        _api.MaxRpm = _gearRedline[_maxGear];
    }

    /// <summary>
    /// Derive the redline and shift-up maps from the car's LedRpm table — the same table
    /// LedActionApplier reads — so the animated RPM matches the applied LED thresholds.
    /// Falls back to the GT3 defaults when no usable table is available.
    /// </summary>
    private void ApplyCarProfile()
    {
        // Reset first so a car whose profile is missing or rejected never keeps maps from an
        // earlier load.
        _gearRedline = DefaultGearRedline;
        _gearShiftUp = DefaultGearShiftUp;
        _maxGear = DefaultGearRedline.Length - 1;

        var profile = _profileLoader?.LoadProfile(CarSimId, CarId);
        if (profile is null) return;

        // Counts numeric keys of 1 or more, capped at the gears GearTopSpeed covers, so SpeedToRpm
        // never indexes past it; this assumes those keys run 1..gearCount without gaps.
        var gearCount = Math.Min(
            profile.LedRpm.Keys.Count(key =>
                int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gear) && gear >= 1),
            GearTopSpeed.Length - 1);
        if (gearCount < 1) return;

        var redline = new float[gearCount + 1];
        var shiftUp = new float[gearCount + 1];
        for (var gear = 1; gear <= gearCount; gear++)
        {
            var thresholds = profile.GetGearThresholds(gear);
            // Any gear lacking at least two thresholds, or whose first threshold is at or below
            // idle, abandons the whole profile and keeps the defaults already restored above.
            if (thresholds.Length < 2 || thresholds[0] <= IdleRpm) return;
            redline[gear] = thresholds[0];
            // Shift-up is the highest remaining threshold but never above the redline, so the
            // upshift loop in UpdateGearAndRpm can always trigger before SpeedToRpm clamps at
            // redline.
            shiftUp[gear] = Math.Min(thresholds.Skip(1).Max(), thresholds[0]);
        }

        _gearRedline = redline;
        _gearShiftUp = shiftUp;
        _maxGear = gearCount;
    }

    private async Task RunPhase(
        float startSpeed,
        float endSpeed,
        float startThrottle,
        float endThrottle,
        float startBrake,
        float endBrake,
        int durationMs,
        CancellationToken token,
        float shiftDownRpm = 3500f,
        float curve = 1f)
    {
        var frameRate = FrameRate;
        var frames = FrameCount(durationMs, frameRate);
        var delayMs = FrameDelayMs(frameRate);

        // Frames run 0 through frames inclusive so both the start and end values are published.
        for (var frame = 0; frame <= frames && !token.IsCancellationRequested; frame++)
        {
            var t = (float)frame / frames;
            // A curve below 1 front-loads the speed change: with 0.55, t = 0.5 already covers
            // about 68% of the span.
            var speedT = curve == 1f ? t : (float)Math.Pow(t, curve);

            _api.Speed = startSpeed + ((endSpeed - startSpeed) * speedT);
            _api.ThrottlePercentage = PedalTravel(startThrottle, endThrottle, t);
            _api.BrakePercentage = PedalTravel(startBrake, endBrake, t);

            UpdateGearAndRpm(_api.Speed, shiftDownRpm);
            await Task.Delay(delayMs, token);
        }
    }

    public event EventHandler? AnimationStarted;
    public event EventHandler? AnimationStopped;

    /// <summary>Raised each time the simulated lap wraps back to its start.</summary>
    public event EventHandler? LapCompleted;

    public void StartAccelerationAnimation()
    {
        StartAnimation(AccelerationAnimationAsync);
    }

    public void StartBrakingAnimation()
    {
        StartAnimation(BrakingAnimationAsync);
    }

    /// <summary>Rewind the lap to the very start, then start the simulation.</summary>
    public void StartLapSimulation()
    {
        SeekLap(TimeSpan.Zero);
        ResumeLapSimulation();
    }

    /// <summary>
    /// Fast-forward to a lap offset without publishing: replays the scripted frames the
    /// simulation would have emitted by then, leaving the API in that state. Wraps
    /// modulo LapDuration; a frame landing exactly on the offset is not applied, keeping
    /// seek and playback at identical timeline positions.
    /// </summary>
    public void SeekLap(TimeSpan offset)
    {
        // Stopping first keeps a running loop from writing the API while the replay rewrites it.
        StopAnimation();

        _animGear = 0;
        _blipFramesRemaining = 0;
        _neutralFramesRemaining = 0;
        _api.IsNull = false;
        SetCarIdentity();

        var frameRate = FrameRate;
        var frameTicks = FrameDelayTicks(frameRate);
        var lapDurationTicks = LapDuration.Ticks;
        // Double modulo keeps negative offsets in range: with a 10 s lap, -2 s becomes 8 s. A
        // zero-length lap always seeks to 0.
        var targetTicks = lapDurationTicks <= 0
            ? 0
            : (offset.Ticks % lapDurationTicks + lapDurationTicks) % lapDurationTicks;

        long elapsedTicks = 0;
        for (var stepIndex = 0; stepIndex < LapSteps.Length; stepIndex++)
        {
            var step = LapSteps[stepIndex];
            var frames = FrameCount(step.DurationMs, frameRate);
            for (var frameIndex = 0; frameIndex <= frames; frameIndex++)
            {
                // Replaying before the position check means the state at the target offset is the
                // frame whose start time equals it, and resume begins one frame later. At 60 fps
                // (16 ms per frame), an offset of 40 ms is reached at elapsed 48 ms, the fourth
                // frame, so the position snaps forward to a frame boundary.
                ApplyLapFrame(step, frameIndex, frames);

                // Checked after applying, so an offset of 0 stops on the first frame with its
                // state published.
                if (elapsedTicks >= targetTicks)
                {
                    Interlocked.Exchange(ref _lapPositionTicks, elapsedTicks);
                    _resumeStepIndex = stepIndex;
                    _resumeFrameIndex = frameIndex + 1;
                    return;
                }

                elapsedTicks += frameTicks;
            }
        }

        // Offset landed exactly on the wrap point — publish the lap start state.
        Interlocked.Exchange(ref _lapPositionTicks, 0);
        _resumeStepIndex = 0;
        _resumeFrameIndex = 0;
    }

    /// <summary>Start/resume playback from the current timeline position (0:00 after a seek/start).</summary>
    public void ResumeLapSimulation()
    {
        StartAnimation(LapSimulationAsync);
    }

    public void StartRpmSweep()
    {
        StartAnimation(RpmSweepAsync);
    }

    public void StopAnimation()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>Apply one scripted frame: speed interpolation plus driver-applied pedals.</summary>
    private void ApplyLapFrame(LapStep step, int frameIndex, int frameCount)
    {
        switch (step.Kind)
        {
            case LapStepKind.Idle:
                // The idle preset is applied once; the remaining frames of the step only spend
                // time.
                if (frameIndex == 0)
                {
                    _animGear = 0;
                    _api.SetIdlePreset();
                }

                break;
            case LapStepKind.Hold:
                // Brief between-lap hold; the last frame's values stand in the API.
                break;
            default:
                // Launch forces gear 1 at its first frame, so UpdateGearAndRpm sees previousGear 0
                // and starts no neutral window.
                if (step.Kind == LapStepKind.Launch && frameIndex == 0)
                {
                    _animGear = 1;
                    _api.IsNull = false;
                }

                var t = (float)frameIndex / frameCount;
                var speedT = step.Curve == 1f ? t : (float)Math.Pow(t, step.Curve);
                _api.Speed = step.StartSpeed + ((step.EndSpeed - step.StartSpeed) * speedT);
                _api.ThrottlePercentage = PedalTravel(step.StartThrottle, step.EndThrottle, t);
                _api.BrakePercentage = PedalTravel(step.StartBrake, step.EndBrake, t);
                UpdateGearAndRpm(_api.Speed, step.ShiftDownRpm);
                break;
        }
    }

    private void StartAnimation(Func<CancellationToken, Task> animationFunc)
    {
        StopAnimation();

        // Each animation gets a fresh source; the old one is cancelled and disposed by
        // StopAnimation before it is replaced.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // The token also goes to Task.Run, so an animation cancelled before it is scheduled never
        // runs its body and raises neither event.
        _animationTask = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("Animation started");
                AnimationStarted?.Invoke(this, EventArgs.Empty);
                await animationFunc(token);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Animation cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError("Animation error: " + ex.Message);
            }
            finally
            {
                // Raised on normal completion, cancellation and error alike.
                AnimationStopped?.Invoke(this, EventArgs.Empty);
            }
        }, token);
    }

    /// <summary>
    /// Animates acceleration from 0 through the gears to max speed, then decele-
    /// rates to 0. Gear and RPM come from the current car's redline table.
    /// </summary>
    private async Task AccelerationAnimationAsync(CancellationToken token)
    {
        _api.IsNull = false;
        SetCarIdentity();

        // Start in gear 1 at idle RPM
        _animGear = 1;
        _api.Gear = 1;
        _api.Speed = 0f;
        _api.Rpm = IdleRpm;
        _api.ThrottlePercentage = 0f;
        _api.BrakePercentage = 0f;

        const float maxSpeed = 290f; // Demo top (gear-6 shift band)
        await RunPhase(0f, maxSpeed,
            /*throttle*/ .85f, 1f, /*brake*/ 0f, 0f,
            /*duration*/ 14000, token, 3500f, 0.55f);

        // Braking ramp with zero throttle; the brake rises from 5% to 30% within the first 40% of
        // the phase and then holds.
        await RunPhase(maxSpeed, 0f, 0f, 0f, 0.05f, 0.30f, 18000, token, 3500f, 0.6f);

        // Written after the loop so the final state is neutral at idle even when the last phase
        // frame was in gear.
        _api.Gear = 0;
        _api.Rpm = IdleRpm;
    }

    /// <summary>
    /// Animates braking: starts at top speed in 6th gear, decelerates to 0.
    /// </summary>
    private async Task BrakingAnimationAsync(CancellationToken token)
    {
        _api.IsNull = false;
        SetCarIdentity();

        const float startSpeed = 280f;
        // Gear 6 is used without checking _maxGear; a loaded profile with fewer gears makes
        // SpeedToRpm return idle here.
        const int gear = 6;
        _animGear = gear;
        _api.Gear = gear;
        _api.Speed = startSpeed;
        _api.Rpm = SpeedToRpm(startSpeed, gear);
        _api.ThrottlePercentage = 0f;
        _api.BrakePercentage = 0f;

        // Phase 1: heavy braking from 280 to ~30 with downshifts towards 1st.
        await RunPhase(
            /*start*/ 280f,
            /*end*/ 30f,
            /*throttle*/
            0f,
            0f,
            /*brake*/
            1f,
            0.20f,
            /*duration*/
            5000,
            token,
            shiftDownRpm: 4000f,
            curve: 0.6f);

        // Phase 2: continue braking at gear 1 for a bit of time/progress, then idle.
        await RunPhase(
            /*start*/ 30f,
            /*end*/ 0f,
            /*throttle*/
            0f,
            0f,
            /*brake*/
            .2f,
            0f,
            /*duration*/
            2000,
            token,
            shiftDownRpm: 2500f,
            curve: 1.0f);

        _api.BrakePercentage = 0f;
        _api.Gear = 0;
        _api.Rpm = IdleRpm;
    }

    /// <summary>
    /// Plays the scripted lap in a loop from the current timeline position,
    /// raising LapCompleted each time the lap wraps back to its start.
    /// </summary>
    private async Task LapSimulationAsync(CancellationToken token)
    {
        _api.IsNull = false;
        SetCarIdentity();

        // Bookmarks come from the last SeekLap, lap wrap or completed frame, so resume after a
        // pause via StopAnimation continues from the paused frame.
        var stepIndex = _resumeStepIndex;
        var frameIndex = _resumeFrameIndex;
        while (!token.IsCancellationRequested)
        {
            // Frame rate is re-read once per lap, so a change to FrameRate takes effect at the
            // next wrap.
            var frameRate = FrameRate;
            var delayMs = FrameDelayMs(frameRate);
            var frameTicks = FrameDelayTicks(frameRate);

            while (stepIndex < LapSteps.Length && !token.IsCancellationRequested)
            {
                var step = LapSteps[stepIndex];
                var frames = FrameCount(step.DurationMs, frameRate);

                while (frameIndex <= frames && !token.IsCancellationRequested)
                {
                    ApplyLapFrame(step, frameIndex, frames);
                    await Task.Delay(delayMs, token);
                    // Position advances only after the delay completes, so a cancelled delay
                    // leaves it at the last frame actually applied, which SeekLap-style bookmarks
                    // rely on.
                    Interlocked.Add(ref _lapPositionTicks, frameTicks);
                    frameIndex++;
                    _resumeStepIndex = stepIndex;
                    _resumeFrameIndex = frameIndex;
                }

                frameIndex = 0;
                stepIndex++;
            }

            // Reached both on a full lap and when cancelled mid-lap, so the timeline and bookmarks
            // reset to 0 in either case; only LapCompleted is guarded by the token.
            stepIndex = 0;
            frameIndex = 0;
            Interlocked.Exchange(ref _lapPositionTicks, 0);
            _resumeStepIndex = 0;
            _resumeFrameIndex = 0;

            if (!token.IsCancellationRequested)
            {
                LapCompleted?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Sweep RPM from idle to the car's redline and back down in 50 rpm steps.</summary>
    private async Task RpmSweepAsync(CancellationToken token)
    {
        _api.IsNull = false;
        SetCarIdentity();
        _api.Gear = 0;
        _api.Speed = 0f;
        _api.ThrottlePercentage = 0f;
        _api.BrakePercentage = 0f;

        var delayMs = FrameDelayMs(FrameRate);
        // Read once after SetCarIdentity, so the sweep spans the loaded car's top-gear redline.
        var maxRpm = _api.MaxRpm;

        while (!token.IsCancellationRequested)
        {
            // Rising: 1000 → redline in 50 rpm steps
            for (var rpm = IdleRpm; rpm <= maxRpm && !token.IsCancellationRequested; rpm += 50f)
            {
                _api.Rpm = rpm;
                // Example: with a 9200 rpm maximum, 5100 rpm gives (5100 − 1000) / 8200 = 0.5
                // throttle.
                _api.ThrottlePercentage = (rpm - IdleRpm) / (maxRpm - IdleRpm); // 0→1 linear with rpm
                await Task.Delay(delayMs, token);
            }

            // Falling: redline → 1000 in 50 rpm steps
            for (var rpm = maxRpm; rpm >= IdleRpm && !token.IsCancellationRequested; rpm -= 50f)
            {
                _api.Rpm = rpm;
                _api.ThrottlePercentage = (rpm - IdleRpm) / (maxRpm - IdleRpm); // 1→0 linear with rpm
                await Task.Delay(delayMs, token);
            }
        }
    }

    private readonly record struct LapStep(
        LapStepKind Kind,
        float StartSpeed,
        float EndSpeed,
        float StartThrottle,
        float EndThrottle,
        float StartBrake,
        float EndBrake,
        int DurationMs, // scripted time, not wall time — see FrameDelayMs
        float ShiftDownRpm = 3500f, // gear drops below this RPM during the ramp
        float Curve = 1f); // x^Curve on the ramp clock

    private enum LapStepKind
    {
        /// <summary>Gear 0, idle preset applied at the first frame and held for the whole step.</summary>
        Idle,
        /// <summary>Speed ramp starting in gear 1.</summary>
        Launch,
        /// <summary>Plain speed ramp. Gear from speed and shift-down RPM in UpdateGearAndRpm.</summary>
        Drive,
        /// <summary>Scripted segment that holds the last frame's values as state.</summary>
        Hold,
    }
}
