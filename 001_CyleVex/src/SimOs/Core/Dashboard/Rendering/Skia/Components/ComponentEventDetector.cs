/*
 * Turns successive telemetry snapshots into named events by comparing each snapshot with fields
 * copied from the previous one, so most events fire only on the tick a condition changes.
 * DetectEvents clears, refills and returns one reused list, which is valid only until the next
 * call. AppendChangedEvents adds property-change events to that same list, so it must follow
 * DetectEvents in the same tick. The first non-null snapshot after construction or Reset only
 * seeds the previous values.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Data;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Detects telemetry-derived events from TelemetryData by diffing against the previous tick.
/// Events are fired when a condition transitions from false to true (rising edge detection).
/// Fixed/standard events are derived directly from TelemetryData properties.
/// Custom subscribed properties are observed through PropertyBag change tracking.
/// </summary>
public sealed class ComponentEventDetector
{
    /// <summary>
    /// A case-sensitive prefix; the text after it is a property key, so "Changed:Foo" watches key
    /// Foo.
    /// </summary>
    private const string ChangedEventPrefix = "Changed:";

    /// <summary>
    /// Fixed set of telemetry-derived event names. Custom properties use Changed:PropertyKey.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownEventNames = new[]
    {
        "PositionGained", "PositionLost",
        "GearShift", "GearUp", "GearDown",
        "LowFuel", "FlagYellow", "FlagBlue", "FlagRed",
        "FlagGreen", "FlagCheckered", "FlagMeatball", "FlagBlack", "FlagWhite", "FlagChanged",
        "PitEntry", "PitExit", "PitLimiterOn", "PitLimiterOff",
        "IgnitionOn", "IgnitionOff", "EngineOn", "EngineOff",
        "Connected", "Disconnected",
        "CarLeft", "CarLeftClear", "CarRight", "CarRightClear",
        "OverPitSpeedLimit", "PitWindowOpen", "PitWindowClosed",
        "SpeedHigh", "DrsAvailable", "PersonalBest"
    };

    /// <summary>
    /// This list is returned directly, so callers see its contents replaced on the next
    /// DetectEvents call.
    /// </summary>
    private readonly List<string> _events = new(16);
    /// <summary>
    /// Case-insensitive, so names differing only in letter case share one entry.
    /// </summary>
    private readonly HashSet<string> _observedChangedEvents = new(StringComparer.OrdinalIgnoreCase);
    private bool _initialized;

    // Previous values for edge detection
    private int _prevPosition;
    private int _prevGear;
    private bool _prevLowFuel;
    private bool _prevFlagYellow, _prevFlagBlue, _prevFlagRed;
    private bool _prevFlagGreen, _prevFlagCheckered, _prevFlagOrange, _prevFlagBlack, _prevFlagWhite;
    private bool _prevInPitLane, _prevInPitWindow, _prevPitLimiter;
    private bool _prevIgnitionOn, _prevEngineRunning;
    private bool _prevIsConnected;
    private bool _prevSpotterCarLeft, _prevSpotterCarRight;
    private float _prevSpeed;
    private bool _prevDrsAvailable;
    private TimeSpan _prevBestLapTime;
    private int _prevCurrentLap;

    /// <summary>
    /// Threshold events fire only when speed goes from at or below a limit to above it: with a pit
    /// limit of 80, previous speed 79 and current 81, OverPitSpeedLimit fires once. A pit limit of
    /// 0 or less disables that check. PersonalBest needs both best lap times to be positive, a
    /// lower new best and a higher current lap than on the previous tick.
    /// </summary>
    public IReadOnlyList<string> DetectEvents(TelemetryData telemetry)
    {
        _events.Clear();

        if (telemetry.IsNull)
        {
            // Disconnected is emitted once per outage, and the other previous values are kept. On
            // the next non-null snapshot the connection check sees _prevIsConnected as false and
            // emits Connected.
            if (_initialized && _prevIsConnected)
            {
                _events.Add("Disconnected");
                _prevIsConnected = false;
            }
            return _events;
        }

        if (!_initialized)
        {
            // Without this seeding, every true condition on the first tick would look like a
            // rising edge against default false and zero values.
            InitPrevious(telemetry);
            _initialized = true;
            return _events;
        }

        // Position changed (lower position = better)
        if (telemetry.Position > 0 && _prevPosition > 0)
        {
            // A position of zero on either side is skipped. For example, 5 then 3 emits
            // PositionGained, while 0 then 3 emits nothing.
            if (telemetry.Position < _prevPosition)
                _events.Add("PositionGained");
            else if (telemetry.Position > _prevPosition)
                _events.Add("PositionLost");
        }

        // Gear shift
        if (telemetry.Gear != _prevGear && _prevGear != 0)
        {
            // This is skipped when the previous gear is 0, so 0→1 emits nothing. A shift of 1→2
            // emits GearShift then GearUp, and 2→0 emits GearShift then GearDown.
            _events.Add("GearShift");
            if (telemetry.Gear > _prevGear)
                _events.Add("GearUp");
            else
                _events.Add("GearDown");
        }

        // Low fuel
        if (telemetry.LowFuelWarning && !_prevLowFuel)
            _events.Add("LowFuel");

        // Individual flags
        if (telemetry.FlagYellow && !_prevFlagYellow) _events.Add("FlagYellow");
        if (telemetry.FlagBlue && !_prevFlagBlue) _events.Add("FlagBlue");
        if (telemetry.FlagRed && !_prevFlagRed) _events.Add("FlagRed");
        if (telemetry.FlagGreen && !_prevFlagGreen) _events.Add("FlagGreen");
        if (telemetry.FlagCheckered && !_prevFlagCheckered) _events.Add("FlagCheckered");
        if (telemetry.FlagOrange && !_prevFlagOrange) _events.Add("FlagMeatball");
        if (telemetry.FlagBlack && !_prevFlagBlack) _events.Add("FlagBlack");
        if (telemetry.FlagWhite && !_prevFlagWhite) _events.Add("FlagWhite");

        // General flag change (any flag different from before)
        var anyFlagNow = telemetry.FlagYellow || telemetry.FlagBlue || telemetry.FlagRed ||
                         telemetry.FlagGreen || telemetry.FlagCheckered || telemetry.FlagOrange ||
                         telemetry.FlagBlack || telemetry.FlagWhite;
        var anyFlagPrev = _prevFlagYellow || _prevFlagBlue || _prevFlagRed ||
                          _prevFlagGreen || _prevFlagCheckered || _prevFlagOrange ||
                          _prevFlagBlack || _prevFlagWhite;
        // FlagChanged fires only between no flags and some flags. A direct yellow-to-green switch
        // emits FlagGreen but no FlagChanged.
        if (anyFlagNow && !anyFlagPrev) _events.Add("FlagChanged");
        else if (!anyFlagNow && anyFlagPrev) _events.Add("FlagChanged");

        // Pit lane
        if (telemetry.InPitLane && !_prevInPitLane) _events.Add("PitEntry");
        if (!telemetry.InPitLane && _prevInPitLane) _events.Add("PitExit");

        // Pit limiter
        if (telemetry.PitLimiterActive && !_prevPitLimiter) _events.Add("PitLimiterOn");
        if (!telemetry.PitLimiterActive && _prevPitLimiter) _events.Add("PitLimiterOff");

        // Ignition
        if (telemetry.IgnitionOn && !_prevIgnitionOn) _events.Add("IgnitionOn");
        if (!telemetry.IgnitionOn && _prevIgnitionOn) _events.Add("IgnitionOff");

        // Engine
        if (telemetry.EngineRunning && !_prevEngineRunning) _events.Add("EngineOn");
        if (!telemetry.EngineRunning && _prevEngineRunning) _events.Add("EngineOff");

        // Connection
        bool isConnected = !telemetry.IsNull;
        if (isConnected && !_prevIsConnected) _events.Add("Connected");
        if (!isConnected && _prevIsConnected) _events.Add("Disconnected");

        // Spotter
        if (telemetry.SpotterCarLeft && !_prevSpotterCarLeft) _events.Add("CarLeft");
        if (!telemetry.SpotterCarLeft && _prevSpotterCarLeft) _events.Add("CarLeftClear");
        if (telemetry.SpotterCarRight && !_prevSpotterCarRight) _events.Add("CarRight");
        if (!telemetry.SpotterCarRight && _prevSpotterCarRight) _events.Add("CarRightClear");

        // Over pit speed limit
        if (telemetry.PitSpeedLimit > 0f && telemetry.Speed > telemetry.PitSpeedLimit && _prevSpeed <= telemetry.PitSpeedLimit)
            _events.Add("OverPitSpeedLimit");

        // Pit window
        if (telemetry.InPitWindow && !_prevInPitWindow) _events.Add("PitWindowOpen");
        if (!telemetry.InPitWindow && _prevInPitWindow) _events.Add("PitWindowClosed");

        // Speed threshold
        if (telemetry.Speed > 200f && _prevSpeed <= 200f) _events.Add("SpeedHigh");

        // DRS available
        if (telemetry.DrsAvailable && !_prevDrsAvailable) _events.Add("DrsAvailable");

        // Personal best (new best lap time)
        if (telemetry.BestLapTime > TimeSpan.Zero && _prevBestLapTime > TimeSpan.Zero &&
            telemetry.BestLapTime < _prevBestLapTime && telemetry.CurrentLap > _prevCurrentLap)
            _events.Add("PersonalBest");

        // Update all previous values
        UpdatePrevious(telemetry);

        // UpdatePrevious runs after every comparison because each comparison reads the old values.
        return _events;
    }

    /// <summary>
    /// Null bag or registry adds nothing.
    /// </summary>
    internal void AppendChangedEvents(PropertyBag propertyBag, PropertyRegistry propertyRegistry, IEnumerable<string> eventNames)
    {
        if (propertyBag == null || propertyRegistry == null)
            return;

        foreach (var eventName in eventNames)
        {
            if (!eventName.StartsWith(ChangedEventPrefix, StringComparison.Ordinal))
                continue;

            // Names whose key resolves to no slot are ignored.
            var key = eventName[ChangedEventPrefix.Length..];
            var slot = propertyRegistry.ResolveSlot(key);
            if (slot < 0)
                continue;

            // Level binding: re-assert the condition every frame while the slot is
            // marked. The first observation of an event only registers it.
            if (!_observedChangedEvents.Add(eventName) && propertyBag.HasChanged(slot))
                _events.Add(eventName);
        }
    }

    /// <summary>
    /// The next non-null snapshot becomes a seeding tick, and each Changed: name is again only
    /// registered on its next sighting. InitPrevious then overwrites the stored values.
    /// </summary>
    public void Reset()
    {
        _initialized = false;
        _observedChangedEvents.Clear();
    }

    /// <summary>
    /// These are the same assignments as in UpdatePrevious. A field added to one must be added to
    /// both, or its edges would compare against a stale or default value.
    /// </summary>
    private void InitPrevious(TelemetryData t)
    {
        _prevPosition = t.Position;
        _prevGear = t.Gear;
        _prevLowFuel = t.LowFuelWarning;
        _prevFlagYellow = t.FlagYellow;
        _prevFlagBlue = t.FlagBlue;
        _prevFlagRed = t.FlagRed;
        _prevFlagGreen = t.FlagGreen;
        _prevFlagCheckered = t.FlagCheckered;
        _prevFlagOrange = t.FlagOrange;
        _prevFlagBlack = t.FlagBlack;
        _prevFlagWhite = t.FlagWhite;
        _prevInPitLane = t.InPitLane;
        _prevInPitWindow = t.InPitWindow;
        _prevPitLimiter = t.PitLimiterActive;
        _prevIgnitionOn = t.IgnitionOn;
        _prevEngineRunning = t.EngineRunning;
        _prevIsConnected = !t.IsNull;
        _prevSpotterCarLeft = t.SpotterCarLeft;
        _prevSpotterCarRight = t.SpotterCarRight;
        _prevSpeed = t.Speed;
        _prevDrsAvailable = t.DrsAvailable;
        _prevBestLapTime = t.BestLapTime;
        _prevCurrentLap = t.CurrentLap;
    }

    private void UpdatePrevious(TelemetryData t)
    {
        _prevPosition = t.Position;
        _prevGear = t.Gear;
        _prevLowFuel = t.LowFuelWarning;
        _prevFlagYellow = t.FlagYellow;
        _prevFlagBlue = t.FlagBlue;
        _prevFlagRed = t.FlagRed;
        _prevFlagGreen = t.FlagGreen;
        _prevFlagCheckered = t.FlagCheckered;
        _prevFlagOrange = t.FlagOrange;
        _prevFlagBlack = t.FlagBlack;
        _prevFlagWhite = t.FlagWhite;
        _prevInPitLane = t.InPitLane;
        _prevInPitWindow = t.InPitWindow;
        _prevPitLimiter = t.PitLimiterActive;
        _prevIgnitionOn = t.IgnitionOn;
        _prevEngineRunning = t.EngineRunning;
        _prevIsConnected = !t.IsNull;
        _prevSpotterCarLeft = t.SpotterCarLeft;
        _prevSpotterCarRight = t.SpotterCarRight;
        _prevSpeed = t.Speed;
        _prevDrsAvailable = t.DrsAvailable;
        _prevBestLapTime = t.BestLapTime;
        _prevCurrentLap = t.CurrentLap;
    }
}
