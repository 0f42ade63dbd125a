/*
 * Turns a stream of telemetry frames into popup show and dismiss calls by comparing each frame
 * with a stored copy of the previous one. ProcessTelemetry seeds that copy from the first non-null
 * frame without raising anything, then on later frames runs each enabled check and finally
 * overwrites the copy, so every check compares against the prior frame. Flags go either to an
 * injected flag indicator manager, resolved through FlagPresence and the time provider, or to
 * edge-triggered flag popups. Popups raised by the checks pass through ShowPopup, where an
 * optional resolver may replace or drop them before the popup manager receives them.
 */
using SimOs.Core.Led.Gradient;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Popups;

/// <summary>
/// Detects telemetry events that should trigger popups (flags, status changes).
/// </summary>
public sealed class TelemetryEventDetector
{
    /// <summary>
    /// Created once and kept for the detector's lifetime; Reset does not recreate it. It is
    /// consulted only when a flag indicator manager was supplied.
    /// </summary>
    private readonly Flags.FlagPresence _flagPresence = new();
    private readonly Flags.IFlagIndicatorManager? _flagManager;
    private readonly IPopupManager _popupManager;
    /// <summary>
    /// Optional hook applied to each popup in ShowPopup; returning a different popup substitutes
    /// it, returning null suppresses it.
    /// </summary>
    private readonly Func<ActivePopup, ActivePopup?>? _popupResolver;
    /// <summary>
    /// Only a result of false counts as disabled; a null delegate leaves the flag surface active.
    /// </summary>
    private readonly Func<bool>? _flagSurfaceEnabled;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// False until the first non-null frame has seeded the previous-state fields; Reset sets it
    /// back so the next frame re-seeds instead of raising popups.
    /// </summary>
    private bool _initialized;
    private TimeSpan _prevBestLapTime;
    private int _prevCurrentLap;
    private bool _prevFlagBlack;
    private bool _prevFlagBlue;
    private bool _prevFlagCheckered;
    private bool _prevFlagGreen;
    private bool _prevFlagOrange;
    private bool _prevFlagRed;
    private bool _prevFlagWhite;
    private bool _prevFlagYellow;
    private bool _prevInPitBox;
    private bool _prevInPitLane;
    private bool _prevIsBeingTowed;
    private bool _prevIsRepairing;
    private bool _prevLowFuelWarning;
    /// <summary>
    /// Compared with exact inequality against the current value, so any change in remaining repair
    /// time re-shows the repair popup.
    /// </summary>
    private float _prevOptionalRepairTime;
    private bool _prevPitLimiterActive;
    private int _prevPosition;
    private float _prevRequiredRepairTime;
    /// <summary>
    /// Latch for the threshold-based fuel warning. It is not part of the previous-state copy and
    /// Reset leaves it as is; only fuel laps rising above LowFuelThresholdLaps clears it.
    /// </summary>
    private bool _thresholdFuelWarningShown;

    /// <summary>
    /// Whether flag popups are enabled.
    /// </summary>
    public bool FlagPopupsEnabled { get; set; } = true;

    /// <summary>
    /// Whether pit limiter popups are enabled.
    /// </summary>
    public bool PitLimiterPopupEnabled { get; set; } = true;

    /// <summary>
    /// Whether position change popups are enabled.
    /// </summary>
    public bool PositionPopupsEnabled { get; set; } = true;

    /// <summary>
    /// Whether lap time popups are enabled.
    /// </summary>
    public bool LapTimePopupsEnabled { get; set; } = true;

    /// <summary>
    /// Whether low fuel warning popups are enabled.
    /// </summary>
    public bool FuelWarningPopupsEnabled { get; set; } = true;

    /// <summary>
    /// Whether tow popups are enabled.
    /// </summary>
    public bool TowPopupsEnabled { get; set; } = true;

    /// <summary>
    /// Whether repair popups are enabled.
    /// </summary>
    public bool RepairPopupsEnabled { get; set; } = true;

    /// <summary>
    /// The fuel laps remaining threshold for low fuel warning.
    /// </summary>
    public float LowFuelThresholdLaps { get; set; } = 2.0f;

    /// <summary>
    /// Creates a new telemetry event detector.
    /// </summary>
    public TelemetryEventDetector(
        IPopupManager popupManager,
        Flags.IFlagIndicatorManager? flagManager = null,
        Func<ActivePopup, ActivePopup?>? popupResolver = null,
        Func<bool>? flagSurfaceEnabled = null,
        TimeProvider? timeProvider = null)
    {
        _popupManager = popupManager;
        _flagManager = flagManager;
        _popupResolver = popupResolver;
        _flagSurfaceEnabled = flagSurfaceEnabled;
        // Without an injected provider the system clock supplies the timestamps passed to
        // FlagPresence.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Process telemetry data and trigger appropriate popups.
    /// </summary>
    public void ProcessTelemetry(TelemetryData telemetry)
    {
        // Returning before any state change keeps the last real frame as the comparison baseline,
        // so the next real frame is compared against it.
        if (telemetry.IsNull)
        {
            return;
        }

        // Skip the first telemetry frame to avoid triggering popups on startup
        if (!_initialized)
        {
            InitializePreviousState(telemetry);
            _initialized = true;
            return;
        }

        if (FlagPopupsEnabled)
        {
            CheckFlagChanges(telemetry);
        }

        if (PitLimiterPopupEnabled)
        {
            CheckPitLimiter(telemetry);
        }

        if (PositionPopupsEnabled)
        {
            CheckPositionChanges(telemetry);
        }

        if (LapTimePopupsEnabled)
        {
            CheckLapTimeEvents(telemetry);
        }

        if (FuelWarningPopupsEnabled)
        {
            CheckFuelWarning(telemetry);
        }

        if (TowPopupsEnabled)
        {
            CheckTowStatus(telemetry);
        }

        if (RepairPopupsEnabled)
        {
            CheckRepairStatus(telemetry);
        }

        // Runs after all checks and also for disabled categories, so re-enabling a category later
        // only reacts to transitions that happen after it was re-enabled.
        UpdatePreviousState(telemetry);
    }

    /// <summary>
    /// Reset state (for example when switching sessions).
    /// </summary>
    public void Reset()
    {
        // Previous-state fields are left stale but are overwritten from the next frame before any
        // check runs, so differences from the old session raise nothing.
        _initialized = false;
        _popupManager.DismissAll();
    }

    private void InitializePreviousState(TelemetryData telemetry)
    {
        _prevFlagGreen = telemetry.FlagGreen;
        _prevFlagYellow = telemetry.FlagYellow;
        _prevFlagBlue = telemetry.FlagBlue;
        _prevFlagWhite = telemetry.FlagWhite;
        _prevFlagBlack = telemetry.FlagBlack;
        _prevFlagRed = telemetry.FlagRed;
        _prevFlagOrange = telemetry.FlagOrange;
        _prevFlagCheckered = telemetry.FlagCheckered;
        _prevPitLimiterActive = telemetry.PitLimiterActive;
        _prevInPitLane = telemetry.InPitLane;
        _prevInPitBox = telemetry.InPitBox;
        _prevLowFuelWarning = telemetry.LowFuelWarning;
        _prevIsBeingTowed = telemetry.IsBeingTowed;
        _prevIsRepairing = telemetry.IsRepairing;
        _prevOptionalRepairTime = telemetry.OptionalRepairTimeRemaining;
        _prevRequiredRepairTime = telemetry.RequiredRepairTimeRemaining;
        _prevPosition = telemetry.Position;
        _prevBestLapTime = telemetry.BestLapTime;
        _prevCurrentLap = telemetry.CurrentLap;
    }

    private void UpdatePreviousState(TelemetryData telemetry)
    {
        _prevFlagGreen = telemetry.FlagGreen;
        _prevFlagYellow = telemetry.FlagYellow;
        _prevFlagBlue = telemetry.FlagBlue;
        _prevFlagWhite = telemetry.FlagWhite;
        _prevFlagBlack = telemetry.FlagBlack;
        _prevFlagRed = telemetry.FlagRed;
        _prevFlagOrange = telemetry.FlagOrange;
        _prevFlagCheckered = telemetry.FlagCheckered;
        _prevPitLimiterActive = telemetry.PitLimiterActive;
        _prevInPitLane = telemetry.InPitLane;
        _prevInPitBox = telemetry.InPitBox;
        _prevLowFuelWarning = telemetry.LowFuelWarning;
        _prevIsBeingTowed = telemetry.IsBeingTowed;
        _prevIsRepairing = telemetry.IsRepairing;
        _prevOptionalRepairTime = telemetry.OptionalRepairTimeRemaining;
        _prevRequiredRepairTime = telemetry.RequiredRepairTimeRemaining;
        _prevPosition = telemetry.Position;
        _prevBestLapTime = telemetry.BestLapTime;
        _prevCurrentLap = telemetry.CurrentLap;
    }

    /// <summary>
    /// With an indicator manager, flag popups are never raised; the manager either gets cleared
    /// (surface disabled) or receives a freshly resolved flag.
    /// </summary>
    private void CheckFlagChanges(TelemetryData telemetry)
    {
        if (_flagManager is not null)
        {
            if (_flagSurfaceEnabled?.Invoke() == false)
            {
                _flagManager.ClearFlag();
                return;
            }

            CheckFlagIndicators(telemetry);

            return;
        }

        CheckFlagPopups(telemetry);
    }

    private void CheckFlagIndicators(TelemetryData telemetry)
    {
        // Unlike the popup path this is not edge-triggered: the resolved flag is pushed on every
        // processed frame. The null-forgiving operator holds because CheckFlagChanges calls this
        // only after its null check.
        _flagManager!.ShowFlag(_flagPresence.Resolve(
            telemetry,
            _timeProvider.GetUtcNow()));
    }

    /// <summary>
    /// Each flag is checked independently in a fixed order, so several rising edges in one frame
    /// raise several popups, yellow first and checkered last.
    /// </summary>
    private void CheckFlagPopups(TelemetryData telemetry)
    {
        // Yellow flag
        if (telemetry.FlagYellow && !_prevFlagYellow)
        {
            ShowPopup(ActivePopup.CreateFlag(
                "YELLOW FLAG",
                ArgbColors.Yellow));
        }
        else if (!telemetry.FlagYellow && _prevFlagYellow)
        {
            // Any flag's falling edge dismisses every Flag-type popup, including ones for flags
            // that are still set; for example, with yellow and blue both shown, blue dropping also
            // removes the yellow popup.
            _popupManager.DismissPopupsByType(PopupType.Flag);
        }

        // Blue flag
        if (telemetry.FlagBlue && !_prevFlagBlue)
        {
            ShowPopup(ActivePopup.CreateFlag(
                "BLUE FLAG",
                ArgbColors.DodgerBlue));
        }
        else if (!telemetry.FlagBlue && _prevFlagBlue)
        {
            _popupManager.DismissPopupsByType(PopupType.Flag);
        }

        // White flag
        if (telemetry.FlagWhite && !_prevFlagWhite)
        {
            ShowPopup(ActivePopup.CreateFlag(
                "WHITE FLAG",
                ArgbColors.White));
        }
        else if (!telemetry.FlagWhite && _prevFlagWhite)
        {
            _popupManager.DismissPopupsByType(PopupType.Flag);
        }

        // Black flag
        if (telemetry.FlagBlack && !_prevFlagBlack)
        {
            ShowPopup(ActivePopup.CreateFlag(
                "BLACK FLAG",
                ArgbColors.Black));
        }
        else if (!telemetry.FlagBlack && _prevFlagBlack)
        {
            _popupManager.DismissPopupsByType(PopupType.Flag);
        }

        // Red flag
        if (telemetry.FlagRed && !_prevFlagRed)
        {
            ShowPopup(ActivePopup.CreateFlag(
                "RED FLAG",
                ArgbColors.Red));
        }
        else if (!telemetry.FlagRed && _prevFlagRed)
        {
            _popupManager.DismissPopupsByType(PopupType.Flag);
        }

        // Meatball flag (orange)
        if (telemetry.FlagOrange && !_prevFlagOrange)
        {
            ShowPopup(ActivePopup.CreateFlag(
                "MEATBALL FLAG",
                ArgbColors.Orange));
        }
        else if (!telemetry.FlagOrange && _prevFlagOrange)
        {
            _popupManager.DismissPopupsByType(PopupType.Flag);
        }

        // Checkered flag
        if (telemetry.FlagCheckered && !_prevFlagCheckered)
        {
            // The checkered flag is a SessionStatus popup with a fixed id, so no flag falling edge
            // dismisses it, and there is no falling-edge branch for it. It only expires through
            // DurationMs.
            var popup = new ActivePopup
            {
                Id = "checkered-flag",
                Type = PopupType.SessionStatus,
                Priority = PopupPriority.High,
                Title = "CHECKERED FLAG",
                BackgroundColor = ArgbColor.FromArgb(230, 40, 40, 45),
                AccentColor = ArgbColors.White,
                DurationMs = 10000,
            };
            ShowPopup(popup);
        }
    }

    private void CheckPitLimiter(TelemetryData telemetry)
    {
        if (telemetry.PitLimiterActive && !_prevPitLimiterActive)
        {
            ShowPopup(ActivePopup.CreatePitLimiter());
            // Returning here makes the rising and falling branches exclusive within one frame.
            return;
        }

        if (!telemetry.PitLimiterActive && _prevPitLimiterActive)
        {
            // Dismissed by the fixed id "pit-limiter" rather than by type.
            _popupManager.DismissPopup("pit-limiter");
        }
    }

    private void CheckPositionChanges(TelemetryData telemetry)
    {
        // A position of zero or below is treated as unknown. For example, 0 then 5 raises nothing,
        // but 5 then 3 raises a change popup.
        if (telemetry.Position <= 0 || _prevPosition <= 0)
        {
            return;
        }

        // Only show if position actually changed
        if (telemetry.Position != _prevPosition)
        {
            // For example, moving from 5 to 3 gives 3 < 5, so isUp is true.
            bool isUp = telemetry.Position < _prevPosition; // Lower number = higher position
            ShowPopup(ActivePopup.CreatePositionChange(telemetry.Position, isUp));
        }
    }

    /// <summary>
    /// Requires a positive best time on both frames and a higher lap counter. For example, best
    /// 92.4 s to 91.9 s while the lap goes from 7 to 8 raises a popup. An improvement that lands on
    /// a frame without a lap increment is absorbed into the previous state and never raised.
    /// </summary>
    private void CheckLapTimeEvents(TelemetryData telemetry)
    {
        // Check for personal best lap
        if (telemetry.BestLapTime > TimeSpan.Zero
            && _prevBestLapTime > TimeSpan.Zero
            && telemetry.BestLapTime < _prevBestLapTime
            && telemetry.CurrentLap > _prevCurrentLap)
        {
            ShowPopup(ActivePopup.CreatePersonalBest(telemetry.BestLapTime));
        }
    }

    private void CheckFuelWarning(TelemetryData telemetry)
    {
        // Low fuel warning transition
        if (telemetry.LowFuelWarning && !_prevLowFuelWarning)
        {
            // Edge-triggered on the telemetry's own warning flag, independent of
            // LowFuelThresholdLaps.
            ShowPopup(ActivePopup.CreateLowFuel(telemetry.FuelLapsRemaining));
        }
        else if (!telemetry.LowFuelWarning && _prevLowFuelWarning)
        {
            _popupManager.DismissPopup("low-fuel");
        }

        // Independent threshold check for when LowFuelWarning is not triggered
        if (!telemetry.LowFuelWarning
            && !_thresholdFuelWarningShown
            && telemetry.FuelLapsRemaining > 0f
            && telemetry.FuelLapsRemaining <= LowFuelThresholdLaps)
        {
            // With the default threshold 2.0, a frame showing 1.8 laps while the flag is off
            // raises one popup and latches. Values of zero or below never trigger it.
            _thresholdFuelWarningShown = true;
            ShowPopup(ActivePopup.CreateLowFuel(telemetry.FuelLapsRemaining));
        }
        else if (telemetry.FuelLapsRemaining > LowFuelThresholdLaps)
        {
            // Only clears when fuel laps exceed the threshold, so a reading at or below it
            // (including zero) keeps the latch set and prevents repeats.
            _thresholdFuelWarningShown = false;
        }
    }

    private void CheckTowStatus(TelemetryData telemetry)
    {
        if (telemetry.IsBeingTowed && !_prevIsBeingTowed)
        {
            ShowPopup(ActivePopup.CreateTow());
        }

        if (!telemetry.IsBeingTowed && _prevIsBeingTowed)
        {
            _popupManager.DismissPopup("tow");
        }
    }

    private void CheckRepairStatus(TelemetryData telemetry)
    {
        // A repair counts only while the car is both in the pit box and repairing; either one
        // alone is treated as not repairing.
        bool isRepairing = telemetry.InPitBox && telemetry.IsRepairing;
        bool wasRepairing = _prevInPitBox && _prevIsRepairing;

        // Required repairs popup
        if (isRepairing && telemetry.RequiredRepairTimeRemaining > 0f)
        {
            // Shows on entering the repair state and again whenever the remaining time differs
            // from the previous frame; for example, 12.0 then 11.5 re-shows with the new time.
            if (!wasRepairing || telemetry.RequiredRepairTimeRemaining != _prevRequiredRepairTime)
            {
                ShowPopup(ActivePopup.CreateRequiredRepair(telemetry.RequiredRepairTimeRemaining));
            }
        }
        else
        {
            // Called on every frame without an active required repair, whether or not such a popup
            // is currently showing.
            _popupManager.DismissPopup("required-repair");
        }

        // Optional repairs popup
        if (isRepairing && telemetry.OptionalRepairTimeRemaining > 0f)
        {
            if (!wasRepairing || telemetry.OptionalRepairTimeRemaining != _prevOptionalRepairTime)
            {
                ShowPopup(ActivePopup.CreateOptionalRepair(telemetry.OptionalRepairTimeRemaining));
            }
        }
        else
        {
            // Like the required-repair branch, this dismisses by fixed id on every frame without
            // an active optional repair.
            _popupManager.DismissPopup("optional-repair");
        }
    }

    /// <summary>
    /// Flag, pit limiter, position, lap time, fuel, tow and repair popups pass through here, while
    /// dismissals go straight to the popup manager.
    /// </summary>
    private void ShowPopup(ActivePopup popup)
    {
        // Without a resolver each popup is forwarded unchanged.
        if (_popupResolver == null)
        {
            _popupManager.ShowPopup(popup);
            return;
        }

        var resolved = _popupResolver(popup);
        // A null result from the resolver means the popup is dropped for this frame; the
        // previous-state update still happens, so the same edge is not retried.
        if (resolved != null)
        {
            _popupManager.ShowPopup(resolved);
        }
    }
}
