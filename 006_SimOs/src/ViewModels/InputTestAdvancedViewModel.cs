/*
 * Runs a live input test for one joystick. Device callbacks for buttons, hats and clutch axes can
 * arrive on any thread, so each one goes through RunOnDispatcher, which runs it at once on the
 * dispatcher thread or queues it for one batched drain. On the dispatcher, ApplyButton, ApplyHat
 * and ApplyClutch update tiles and latches, recompute the counts, add to an event log capped at
 * eight entries and mark the timeline. Rotary detents are grouped into bursts with acceleration
 * bands, and a quick reversal flags the pair. Hall ADC counts from I/O health reports feed the
 * paddle and clutch lanes and add detail to press, release and clutch events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Vortice.DirectInput;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Protocol;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using SimOs.Shared.Devices;

namespace SimOs.ViewModels;

/// <summary>
/// The live state of the advanced input test: which controls have fired, the event log,
/// Hall-sensor readings, and the wheel's analog signals.
/// </summary>
public sealed partial class InputTestAdvancedViewModel : ObservableObject, IDisposable
{
    /// <summary>The event log keeps the most recent events only.</summary>
    public const int EventCapacity = 8;

    /// <summary>
    /// OnButtonStateChanged tests only this bit of the raw value, so any value with it set counts
    /// as pressed.
    /// </summary>
    private const int ButtonPressedValue = 128;       // 0x80 when pressed
    /// <summary>
    /// With EventCapacity 8, log indices 0–3 fill the first column and 4–7 the second, each index
    /// modulo 4 giving its grid row.
    /// </summary>
    private const int EventColumnLength = 4;          // events per log column
    /// <summary>
    /// An opposite-direction detent arriving sooner than this after the previous one reverses the
    /// running burst instead of starting a new step.
    /// </summary>
    private const double ReversalWindowMilliseconds = 15;
    /// <summary>
    /// Same-direction detents closer together than this stay in one burst and one log event; a
    /// longer gap opens a new event.
    /// </summary>
    private const double BurstGapMilliseconds = 500;
    /// <summary>
    /// A direction change or a gap of at least this long resets the interval streak that gates
    /// acceleration.
    /// </summary>
    private const double BandResetMilliseconds = 250;
    /// <summary>
    /// With a streak of 2 on an accelerated rotary, a gap under 120 ms counts as 2 steps and under
    /// 60 ms as 4; e.g. 80 ms gives 2, 40 ms gives 4, 130 ms gives 1.
    /// </summary>
    private const double BandOneMilliseconds = 120;
    private const double BandTwoMilliseconds = 60;

    /// <summary>
    /// Null means no device: the constructor attaches no handlers and Dispose returns at once.
    /// </summary>
    private readonly IJoystickDevice? _joystick;
    private readonly System.TimeProvider _timeProvider;
    /// <summary>
    /// When null, RunOnDispatcher runs every action inline on the calling thread.
    /// </summary>
    private readonly Dispatcher? _dispatcher;
    /// <summary>
    /// Supplies the clutch axis names and codes for clutch release events; while null those fields
    /// are empty strings.
    /// </summary>
    private InputControlMapSource? _source;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so at most one DrainJoystickEvents is scheduled at a
    /// time.
    /// </summary>
    private int _joystickDrainQueued;
    /// <summary>
    /// True while a drain runs; AddEvent then only sets _eventRowsStale, so a batch of queued
    /// events refreshes the rows once at the end.
    /// </summary>
    private bool _drainingJoystickEvents;
    private bool _eventRowsStale;

    /// <summary>The live timeline of the test.</summary>
    public InputTimelineViewModel Timeline { get; }

    /// <summary>The live event log, grouped into two columns of four.</summary>
    public IReadOnlyList<InputTestEventRowViewModel> RecentEvents { get; } = CreateEventRows();

    /// <summary>The joystick buttons grouped for display.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<InputTestTileGroupViewModel> WheelButtonGroups { get; private set; } =
        [];

    /// <summary>The clutch paddle buttons.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasClutchButtons))]
    public partial IReadOnlyList<InputTestTileViewModel> ClutchButtons { get; private set; } =
        [];

    /// <summary>
    /// Derived flags like this have no backing field; the NotifyPropertyChangedFor attribute on the
    /// matching list raises their change notice.
    /// </summary>
    public bool HasClutchButtons => ClutchButtons.Count > 0;

    [ObservableProperty]
    public partial bool ClutchButtonsNeedButtonMode { get; private set; }

    [ObservableProperty] public partial IReadOnlyList<InputTestPushEncoderViewModel> PushEncoders { get; private set; } = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbEncoders))]
    public partial IReadOnlyList<InputTestRotaryViewModel> ThumbEncoders { get; private set; } = [];
    public bool HasThumbEncoders => ThumbEncoders.Count > 0;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFunkySwitches))]
    public partial IReadOnlyList<InputTestRotaryViewModel> FunkySwitches { get; private set; } = [];
    public bool HasFunkySwitches => FunkySwitches.Count > 0;
    public bool HasEncoders => PushEncoders.Count + ThumbEncoders.Count + FunkySwitches.Count > 0;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUltraLink))]
    public partial IReadOnlyList<InputTestUltraLinkRowViewModel> UltraLinkRows { get; private set; } = [];
    public bool HasUltraLink => UltraLinkRows.Count > 0;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUltraLinkFootnote))]
    public partial string UltraLinkFootnote { get; private set; } = string.Empty;
    public bool HasUltraLinkFootnote => UltraLinkFootnote.Length > 0;

    /// <summary>The hats.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<InputTestAdvancedHatViewModel> Hats { get; private set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHatNote))]
    public partial string HatNote { get; private set; } = string.Empty;

    public bool HasHatNote => HatNote.Length > 0;
    [ObservableProperty] public partial string ClutchModeText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string WheelButtonsCountText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string EncodersCountText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string UltraLinkCountText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string HatsCountText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string TotalCountText { get; private set; } = string.Empty;
    /// <summary>
    /// Set by RefreshCounts to the same two figures shown in TotalCountText.
    /// </summary>
    public int LatchedCount { get; private set; }
    public int CountableCount { get; private set; }

    [ObservableProperty]
    public partial bool HasHallSensors { get; private set; }

    /// <summary>
    /// Defaults to on. Toggling it runs OnIsHallSensorsOnChanged, and while it is off, health
    /// reports are skipped and events carry no Hall counts.
    /// </summary>
    [ObservableProperty]
    public partial bool IsHallSensorsOn { get; set; } = true;

    [ObservableProperty]
    public partial IReadOnlyList<AnalogCaptureInput> AnalogInputs { get; private set; } = [];

    /// <summary>
    /// While false, both SignalSourceOf overloads return null, so no event links to an analog
    /// signal.
    /// </summary>
    public bool IsSignalAvailable { get; set; }

    /// <summary>
    /// Button tiles by number; ApplyButton looks tiles up here, and ResetAll clears latches across
    /// all of them.
    /// </summary>
    private readonly Dictionary<int, InputTestTileViewModel> _tiles = new();
    /// <summary>
    /// Tiles of the Hall paddles by button number, rebuilt from scratch by each ApplyHall.
    /// </summary>
    private readonly Dictionary<int, InputTestTileViewModel> _hallTiles = new();
    /// <summary>
    /// Buttons pressed since the last reset; it decides whether a press latches and refreshes the
    /// counts.
    /// </summary>
    private readonly HashSet<int> _latched = new();
    /// <summary>
    /// Buttons currently down; ApplyButton ignores any edge that leaves this set unchanged.
    /// </summary>
    private readonly HashSet<int> _held = new();
    /// <summary>
    /// Press events still waiting for their release, keyed by button number, so CloseButtonEvent
    /// can rewrite or complete them.
    /// </summary>
    private readonly Dictionary<int, InputTestEventViewModel> _openEvents = new();
    /// <summary>
    /// Hall count captured at press time, removed at release to report the press count, the release
    /// count and their difference.
    /// </summary>
    private readonly Dictionary<int, int> _hallPressCounts = new();
    /// <summary>
    /// Newest event first, trimmed to EventCapacity by AddEvent.
    /// </summary>
    private readonly List<InputTestEventViewModel> _events = new();
    private readonly List<InputTestTileViewModel> _wheelTiles = new();
    private readonly List<InputTestTileViewModel> _encoderTiles = new();
    private readonly List<InputTestTileViewModel> _ultraLinkTiles = new();
    private readonly Dictionary<int, InputTestHallLaneViewModel> _hallLanes = new();
    /// <summary>
    /// Detent buttons by number; ApplyButton sends presses of these to ApplyDetent instead of
    /// logging a plain press.
    /// </summary>
    private readonly Dictionary<int, InputControlMapRotary> _rotaries = new();
    /// <summary>
    /// Burst tracking keyed by rotary.Key; reversal detection compares the incoming direction with
    /// the burst stored under that key.
    /// </summary>
    private readonly Dictionary<int, RotaryState> _rotaryStates = new();
    /// <summary>
    /// Last seen mode per slot, so LogModeChanges logs only a real change.
    /// </summary>
    private readonly Dictionary<int, int> _currentModes = new();
    /// <summary>
    /// Peak travel per pedal since it left zero, index 0 left and 1 right; zero means the pedal is
    /// at rest.
    /// </summary>
    private readonly double[] _clutchPeaks = new double[2];
    /// <summary>
    /// Actions enqueued from device threads and run in arrival order by DrainJoystickEvents.
    /// </summary>
    private readonly ConcurrentQueue<System.Action> _pendingJoystickEvents = new();
    /// <summary>
    /// Scratch map from log index to the row already showing that event, rebuilt on each
    /// RefreshEventRows.
    /// </summary>
    private readonly InputTestEventRowViewModel[] _rowForEvent = new InputTestEventRowViewModel[EventCapacity];
    private readonly List<InputTestEventRowViewModel> _freeRows = new();
    /// <summary>
    /// Rotary buttons flagged after a reversal; ClearLatches unflags them.
    /// </summary>
    private readonly HashSet<int> _flagged = new();
    /// <summary>
    /// Per pedal, the Hall count when travel began and the count furthest from it seen since; both
    /// go back to null after each release event.
    /// </summary>
    private readonly int?[] _clutchHallStart = new int?[2];
    private readonly int?[] _clutchHallFurthest = new int?[2];

    [ObservableProperty]
    public partial string HallPressText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string HallReleaseText { get; private set; } = string.Empty;

    /// <summary>Clutch-paddle Hall readings, one lane per paddle; null when it reports none.</summary>
    [ObservableProperty]
    public partial InputTestClutchHallViewModel? LeftClutchHall { get; private set; }

    [ObservableProperty]
    public partial InputTestClutchHallViewModel? RightClutchHall { get; private set; }

    public InputTestAdvancedViewModel(
        IJoystickDevice? joystick, System.TimeProvider timeProvider, Dispatcher dispatcher)
    {
        _joystick = joystick;
        _timeProvider = timeProvider;
        _dispatcher = dispatcher;
        Timeline = new InputTimelineViewModel(timeProvider);
        // Without a device, the timeline still exists but no handlers are attached.
        if (_joystick is null) return;
        // The level rows run from the first tick, before any control has moved.
        Timeline.Record(false, _joystick.Clutch1Percent);
        Timeline.Record(true, _joystick.Clutch2Percent);

        // These handlers may run on device threads and only marshal work; Dispose detaches the
        // same three.
        _joystick.ButtonStateChanged += OnButtonStateChanged;
        _joystick.PovStateChanged += OnPovStateChanged;
        _joystick.PropertyChanged += OnJoystickPropertyChanged;
    }

    /// <summary>The names of the countable controls that have not been pressed yet.</summary>
    public IReadOnlyList<string> GetUnpressedControlNames()
        => _wheelTiles.Concat(ClutchButtons).Concat(_encoderTiles).Concat(_ultraLinkTiles)
            .Where(tile => tile.IsCountable && !tile.HasBeenPressed)
            .Select(tile => tile.EventInput)
            .Concat(Hats.SelectMany(hat => hat.Cardinals)
                .Where(cell => !cell.HasBeenPressed)
                .Select(cell => cell.Name))
            .ToArray();

    /// <summary>True when this test is for the given joystick.</summary>
    public bool IsFor(IJoystickDevice? joystick) => ReferenceEquals(_joystick, joystick);

    /// <summary>Records the wheel's I/O health report on the dispatcher.</summary>
    public void ApplyIoHealth(IoHealthReport report)
    {
        // The timestamp is taken on arrival, before marshalling, so queueing delay does not shift
        // the Hall samples on the timeline.
        var arrived = _timeProvider.GetTimestamp();
        RunOnDispatcher(() => RecordIoHealth(report, arrived));
    }

    /// <summary>Applies a button edge.</summary>
    public void ApplyButton(int buttonNumber, bool isPressed)
    {
        // Button numbers start at 1; zero or negative numbers are dropped.
        if (buttonNumber < 1) return;
        // Add and Remove return whether the set changed, which filters out repeated presses or
        // releases of the same button.
        var changed = isPressed ? _held.Add(buttonNumber) : _held.Remove(buttonNumber);
        if (!changed) return;

        // A button with no mapped tile gets a temporary tile that is never stored in _tiles, so it
        // can still log events.
        _tiles.TryGetValue(buttonNumber, out var tile);
        tile ??= new InputTestTileViewModel(buttonNumber, InputTestLane.Buttons);
        tile.IsPressed = isPressed;
        // A Hall paddle updates its timeline held state and its shown reading on both press and
        // release.
        if (_hallLanes.TryGetValue(buttonNumber, out var hall))
        {
            Timeline.RecordHeld(hall, isPressed);
            ShowHallReading(hall, tile);
        }
        // Releases stop here after finishing the open press event; latching, detents and timeline
        // marks happen only on press.
        if (!isPressed)
        {
            CloseButtonEvent(tile);
            return;
        }

        // A button latches once until reset, so the counts are recomputed only on its first press.
        if (tile.IsCountable && _latched.Add(buttonNumber))
        {
            tile.HasBeenPressed = true;
            RefreshCounts();
        }

        // Detent presses return before the plain press event, because ApplyDetent logs them as
        // bursts.
        if (_rotaries.TryGetValue(buttonNumber, out var rotary))
        {
            ApplyDetent(tile, rotary);
            return;
        }

        var pressText = tile.PressText;
        // With Hall sensors on and a current reading, the count is saved for the release and
        // written into the press text.
        if (IsHallSensorsOn && hall?.Current.HasValue == true)
        {
            _hallPressCounts[buttonNumber] = hall.Current.Value;
            pressText = string.Format(
                CultureInfo.CurrentCulture, DeviceInputTestStrings.Event_PressedAtHallFormat,
                hall.Current.Value);
        }
        // Kept open so the release can complete it; a new press of the same number replaces the
        // entry.
        _openEvents[buttonNumber] = AddEvent(
            KindOf(tile.Lane), tile.EventInput, pressText, tile.Label,
            hall is not null ? SignalSourceOf(buttonNumber) : null);
        Timeline.Mark(tile.Lane, tile.Label);
    }

    /// <summary>Applies a hat direction change.</summary>
    public void ApplyHat(int hatIndex, PovDirection direction)
    {
        var advanced = Hats.FirstOrDefault(hat => hat.Hat.Index == hatIndex);
        // An unknown hat index or a repeat of the held direction does nothing.
        if (advanced is null || advanced.Hat.HeldDirection == direction) return;
        advanced.Hat.Apply(direction);
        // Counts refresh before the centre check, since applying a direction may latch a cardinal;
        // a return to centre logs no event.
        RefreshCounts();
        if (direction == PovDirection.Center) return;
        var label = advanced.Hat.NameOf(direction);
        AddEvent(InputTestEventKind.Hat, advanced.Hat.Name, label, string.Empty);
        Timeline.Mark(InputTestLane.Hats, string.Format(
            CultureInfo.CurrentCulture, DeviceInputTestStrings.Marker_HatFormat,
            advanced.Hat.Name, label.ToLower(CultureInfo.CurrentCulture)));
    }

    /// <summary>Applies a clutch pedal travel figure, in 0–100.</summary>
    public void ApplyClutch(bool isRight, double percent, long? arrived = null)
    {
        // Index 0 is the left pedal and 1 the right, matching _clutchPeaks and ClutchHall.
        var index = isRight ? 1 : 0;
        // This is the first nonzero reading after rest, so the current Hall count is snapshotted
        // as the start of travel.
        if (percent > 0 && _clutchPeaks[index] <= 0)
        {
            _clutchHallStart[index] = ClutchHall(index)?.Current;
            _clutchHallFurthest[index] = _clutchHallStart[index];
        }
        _clutchPeaks[index] = System.Math.Max(_clutchPeaks[index], percent);
        Timeline.Record(isRight, percent, arrived);
        // Only a return to zero after a nonzero peak logs an event; e.g. readings 10, 40, 25, 0
        // record a peak of 40 and log once, at the 0.
        if (percent > 0 || _clutchPeaks[index] <= 0) return;
        // The peak is kept back for the release event, then let go.
        var peak = _clutchPeaks[index];
        _clutchPeaks[index] = 0;
        // Hall detail is used only when Hall sensors are on and both a start and a furthest count
        // were captured.
        var description = IsHallSensorsOn
            && _clutchHallStart[index] is { } start && _clutchHallFurthest[index] is { } furthest
            ? string.Format(
                CultureInfo.CurrentCulture, DeviceInputTestStrings.Event_ClutchReleasedHallFormat,
                peak, start, furthest)
            : string.Format(
                CultureInfo.CurrentCulture, DeviceInputTestStrings.Event_ClutchReleasedFormat, peak);
        _clutchHallStart[index] = null;
        _clutchHallFurthest[index] = null;
        AddEvent(
            InputTestEventKind.Clutch, isRight ? _source?.RightAxisName ?? string.Empty : _source?.LeftAxisName ?? string.Empty,
            description, isRight ? _source?.RightAxisCode ?? string.Empty : _source?.LeftAxisCode ?? string.Empty,
            SignalSourceOf(isRight ? AnalogCaptureSources.Clutch0 : AnalogCaptureSources.Clutch1));
    }

    /// <summary>Clears every latched control.</summary>
    [RelayCommand]
    public void ResetAll()
    {
        // ResetAll walks every tile in _tiles rather than one group, and then the hats.
        ClearLatches(_tiles.Values);
        foreach (var hat in Hats) hat.Hat.ResetLatches();
        RefreshCounts();
    }

    /// <summary>Clears the ordinary wheel buttons.</summary>
    [RelayCommand]
    public void ResetWheelButtons()
    {
        ClearLatches(_wheelTiles);
        RefreshCounts();
    }

    /// <summary>Clears the thumb and multiswitch lane.</summary>
    [RelayCommand]
    public void ResetEncoders()
    {
        ClearLatches(_encoderTiles);
        RefreshCounts();
    }
    [RelayCommand]
    public void ResetUltraLink()
    {
        ClearLatches(_ultraLinkTiles);
        RefreshCounts();
    }

    /// <summary>Clears the hats.</summary>
    [RelayCommand]
    public void ResetHats()
    {
        foreach (var hat in Hats) hat.Hat.ResetLatches();
        RefreshCounts();
    }

    /// <summary>Clears the event log.</summary>
    [RelayCommand]
    public void ClearEvents()
    {
        // Open events, saved Hall counts and rotary states are cleared too, so a later release or
        // detent cannot edit an entry that left the log.
        _events.Clear();
        _openEvents.Clear();
        _hallPressCounts.Clear();
        _rotaryStates.Clear();
        RefreshEventRows();
    }

    public void Dispose()
    {
        if (_joystick is null) return;
        _joystick.ButtonStateChanged -= OnButtonStateChanged;
        _joystick.PovStateChanged -= OnPovStateChanged;
        _joystick.PropertyChanged -= OnJoystickPropertyChanged;
    }

    private static InputTestEventKind KindOf(InputTestLane lane) => lane switch
    {
        InputTestLane.Encoders => InputTestEventKind.Encoder,
        InputTestLane.Hats => InputTestEventKind.Hat,
        _ => InputTestEventKind.Button,
    };

    /// <summary>
    /// Formats the latched count over the total; e.g. three latched out of five passes 3 and 5 to
    /// the format.
    /// </summary>
    private static string CountText(IEnumerable<bool> latches)
    {
        var all = latches.ToArray();
        return string.Format(
            CultureInfo.CurrentCulture, DeviceInputTestStrings.Count_Format,
            all.Count(latched => latched), all.Length);
    }

    private static InputTestEventRowViewModel[] CreateEventRows()
        => Enumerable.Range(0, EventCapacity).Select(_ => new InputTestEventRowViewModel()).ToArray();

    /// <summary>
    /// A raw POV value that PovDirection does not define falls back to Center.
    /// </summary>
    private static PovDirection ToDirection(int value)
        => Enum.IsDefined(typeof(PovDirection), value) ? (PovDirection)value : PovDirection.Center;

    /// <summary>
    /// A channel is readable only when it is within the channel list and its bit in AdcActiveMask
    /// is set; the raw value is shifted right by AdcScaleShift, e.g. raw 4095 with shift 2 gives
    /// 1023.
    /// </summary>
    private static bool TryReadCounts(IoHealthReport report, int channel, out int counts)
    {
        counts = 0;
        if (channel < 0 || channel >= report.AdcChannels.Count) return false;
        if ((report.AdcActiveMask & (1 << channel)) == 0) return false;
        counts = report.AdcChannels[channel] >> report.AdcScaleShift;
        return true;
    }

    /// <summary>
    /// Keeps the current lane when it is on the same ADC channel, so its history survives; another
    /// channel builds a new lane, and no channel gives null.
    /// </summary>
    private static InputTestClutchHallViewModel? KeepOrCreate(
        InputTestClutchHallViewModel? current, int? channel)
        => channel is { } adcChannel
            ? current?.AdcChannel == adcChannel ? current : new InputTestClutchHallViewModel(adcChannel)
            : null;

    private void ClearLatches(IEnumerable<InputTestTileViewModel> tiles)
    {
        foreach (var tile in tiles)
        {
            tile.HasBeenPressed = false;
            _latched.Remove(tile.Number);
            // Only tiles that were flagged have IsFlagged reset.
            if (_flagged.Remove(tile.Number)) tile.IsFlagged = false;
        }
    }

    private void ApplyHall(InputControlMap map, InputControlMapSource source)
    {
        // Analog paddle Halls, plus the clutch pair as its own lane set below.
        var lanes = new List<InputTestHallLaneViewModel>();
        _hallTiles.Clear();
        for (var index = 0; index < map.AnalogPaddles.Count; index++)
        {
            var paddle = map.AnalogPaddles[index];
            var button = paddle.Layout.Button;
            // Keep a paddle's lane, and its press history, across layer swaps.
            if (!_hallLanes.TryGetValue(button, out var lane) || lane.Layout != paddle.Layout
                || lane.ProfileIndex != index)
            {
                lane = new InputTestHallLaneViewModel(paddle.Layout, paddle.Name, index);
                _hallLanes[button] = lane;
                // A new lane for a paddle that is already held starts in the held state, so the
                // timeline matches the hardware.
                if (_held.Contains(button)) Timeline.RecordHeld(lane, true);
            }
            _hallTiles[button] = paddle.Tile;
            lanes.Add(lane);
            ShowHallReading(lane, paddle.Tile);
        }
        // Lanes of paddles no longer in the map are dropped, with their press history.
        foreach (var button in _hallLanes.Keys.Where(number => !_hallTiles.ContainsKey(number)).ToArray())
            _hallLanes.Remove(button);
        // Keep the timeline's lane order as it already appears on screen, so repeated layer changes
        // re-bind the same rows instead of replacing the whole timeline each time.
        if (!lanes.SequenceEqual(Timeline.HallLanes)) Timeline.HallLanes = lanes;
        LeftClutchHall = KeepOrCreate(LeftClutchHall, map.ClutchAdc?.Left);
        RightClutchHall = KeepOrCreate(RightClutchHall, map.ClutchAdc?.Right);
        var wheel = source.WheelSettings;
        // The left lane takes the Clutch1 deadzones and the right lane the Clutch0 ones, matching
        // the sources given to the left and right signals below.
        LeftClutchHall?.SetDeadzones(wheel?.Clutch1DeadzoneMin, wheel?.Clutch1DeadzoneMax);
        RightClutchHall?.SetDeadzones(wheel?.Clutch0DeadzoneMin, wheel?.Clutch0DeadzoneMax);
        var signals = new List<AnalogCaptureInput>();
        // At most four paddles get a signal, each with source bit 1 << index; e.g. the third
        // paddle gets source value 4.
        for (var index = 0; index < Math.Min(map.AnalogPaddles.Count, 4); index++)
            signals.Add(new AnalogCaptureInput(
                map.AnalogPaddles[index].Name,
                (AnalogCaptureSources)(1 << index),
                map.AnalogPaddles[index].Layout.Button));
        if (map.ClutchAdc is not null)
        {
            signals.Add(new AnalogCaptureInput(
                DeviceInputTestStrings.Clutch_LeftTitle, AnalogCaptureSources.Clutch1, 0));
            signals.Add(new AnalogCaptureInput(
                DeviceInputTestStrings.Clutch_RightTitle, AnalogCaptureSources.Clutch0, 0));
        }
        // The list is replaced only when its content changes, so bindings are not reset
        // needlessly.
        if (!signals.SequenceEqual(AnalogInputs)) AnalogInputs = signals;
        HasHallSensors = lanes.Count > 0 || map.ClutchAdc is not null;
        // The legend texts use the thresholds of the first paddle only.
        var firstLayout = map.AnalogPaddles.Count > 0 ? map.AnalogPaddles[0].Layout : null;
        HallPressText = firstLayout is null ? string.Empty : string.Format(
            CultureInfo.CurrentCulture, DeviceInputTestStrings.Hall_LegendPressFormat,
            firstLayout.PressPercent);
        HallReleaseText = firstLayout is null ? string.Empty : string.Format(
            CultureInfo.CurrentCulture, DeviceInputTestStrings.Hall_LegendReleaseFormat,
            firstLayout.ReleasePercent);
    }

    private void RecordIoHealth(IoHealthReport report, long arrived)
    {
        // Reports are ignored while Hall sensors are off or when the report has no input
        // diagnostics.
        if (!IsHallSensorsOn || !report.HasInputDiagnostics) return;
        foreach (var lane in Timeline.HallLanes)
        {
            // Lanes whose channel is inactive or out of range are skipped without changing their
            // reading.
            if (!TryReadCounts(report, lane.Layout.AdcChannel, out var counts)) continue;
            lane.SetWheelReport(report.AnalogButton(lane.ProfileIndex));
            Timeline.RecordHall(lane, counts, arrived);
            if (_hallTiles.TryGetValue(lane.Layout.Button, out var tile)) ShowHallReading(lane, tile);
        }
        Timeline.HasWheelNeutral = Timeline.HallLanes.Any(lane => lane.HasWheelNeutral);
        // Axis 0 is the left clutch lane and 1 the right.
        for (var axis = 0; axis < 2; axis++)
        {
            var lane = ClutchHall(axis);
            if (lane is null) continue;
            lane.SetStops(report.ClutchStop(axis));
            if (!TryReadCounts(report, lane.AdcChannel, out var counts)) continue;
            lane.Record(counts);
            // Keep the furthest travel, since the release event is stamped after the pedal lets go.
            if (_clutchPeaks[axis] <= 0 || _clutchHallStart[axis] is not { } start) continue;
            // Only a count further from the start replaces the furthest; e.g. with start 100 and
            // furthest 160, a new count of 140 is ignored because 40 is not more than 60.
            if (_clutchHallFurthest[axis] is { } furthest
                && Math.Abs(counts - start) <= Math.Abs(furthest - start)) continue;
            _clutchHallFurthest[axis] = counts;
        }
    }

    private InputTestClutchHallViewModel? ClutchHall(int axis)
        => axis == 0 ? LeftClutchHall : RightClutchHall;

    private void ApplyDetent(InputTestTileViewModel tile, InputControlMapRotary rotary)
    {
        if (!_rotaryStates.TryGetValue(rotary.Key, out var state))
        {
            state = new RotaryState();
            _rotaryStates[rotary.Key] = state;
        }
        var now = _timeProvider.GetTimestamp();
        // With no earlier detent the gap is infinite, so the first detent is never a reversal, a
        // band step or a burst continuation.
        var gap = state.LastDetent is { } last ? _timeProvider.GetElapsedTime(last, now).TotalMilliseconds : double.PositiveInfinity;

        // A quick opposite step reverses the packet, so both counters roll back a step.
        if (state.Burst is { } burst && state.Event is { } inProgress
            && rotary.IsClockwise != burst.IsClockwise && gap < ReversalWindowMilliseconds)
        {
            // The reversal is logged on the same burst and event, which are then marked with the
            // bounce chip.
            burst.AddReversal(now, gap);
            Timeline.AddDetent(new InputTimelineDetent(now, burst, Band: 1, IsReversal: true));
            inProgress.Description = burst.EventText;
            inProgress.Chip = DeviceInputTestStrings.Event_BounceChip;
            inProgress.IsChipWarning = true;
            // The one step's travel is gone, so the pair is flagged from here on.
            Flag(rotary.Key);
            Flag(rotary.Key + 1);
            return;
        }

        // Direction is compared only after at least one detent, so the first detent never counts
        // as the same direction.
        var sameDirection = state.LastDetent is not null && state.IsClockwise == rotary.IsClockwise;
        // The streak grows by one for each same-direction detent within 250 ms, capped at 2, and
        // falls back to 0 otherwise.
        state.Intervals = !sameDirection || gap >= BandResetMilliseconds
            ? 0 : Math.Min(state.Intervals + 1, 2);
        // e.g. for an accelerated rotary on its third quick detent, an 80 ms gap gives delta 2, a
        // 40 ms gap gives 4, and a 130 ms gap gives 1.
        var delta = rotary.IsAccelerated && state.Intervals >= 2 && gap < BandOneMilliseconds
            ? (gap >= BandTwoMilliseconds ? 2 : 4) : 1;
        state.LastDetent = now;
        state.IsClockwise = rotary.IsClockwise;

        // A detent continues the burst only in the same direction, within 500 ms, and while a
        // burst and event exist, which ClearEvents can remove.
        var inBurst = sameDirection && gap < BurstGapMilliseconds
            && state.Burst is not null && state.Event is not null;
        if (!inBurst)
        {
            state.Burst = new InputTimelineBurst(rotary.Name, rotary.IsClockwise, rotary.IsAccelerated, now);
            state.Event = AddEvent(
                InputTestEventKind.Encoder, tile.EventInput, string.Empty, tile.Label);
        }
        // Burst and Event are set here either by the branch above or by an earlier detent of the
        // same burst.
        var current = state.Burst!;
        // The gap is passed only for a continued burst; a new burst's first detent has no gap.
        current.AddDetent(now, delta, inBurst ? gap : null);
        Timeline.AddDetent(new InputTimelineDetent(now, current, delta, false));
        state.Event!.Description = current.EventText;
    }

    /// <summary>
    /// Marks the number even when no tile is mapped to it, so ClearLatches can still unflag a tile
    /// added later under that number.
    /// </summary>
    private void Flag(int number)
    {
        _flagged.Add(number);
        if (_tiles.TryGetValue(number, out var tile)) tile.IsFlagged = true;
    }

    /// <summary>
    /// Reuses a hat's entry when its index and subtitle match; a changed subtitle wraps the same
    /// inner hat model, so its latches carry over.
    /// </summary>
    private void ApplyHats(IReadOnlyList<(int Index, string Subtitle)> subtitles)
    {
        var previous = Hats.ToDictionary(hat => hat.Hat.Index);
        Hats = subtitles.Select(entry =>
            previous.TryGetValue(entry.Index, out var existing) && existing.Subtitle == entry.Subtitle
                ? existing
                : new InputTestAdvancedHatViewModel(
                    previous.TryGetValue(entry.Index, out var old) ? old.Hat : new InputTestHatViewModel(entry.Index),
                    entry.Subtitle)).ToArray();
    }

    private void LogModeChanges(InputControlMap map, bool hasPrevious)
    {
        foreach (var state in map.ModeStates)
        {
            var existed = _currentModes.TryGetValue(state.Slot, out var old);
            _currentModes[state.Slot] = state.CurrentMode;
            // Logs only a change in a slot already seen from a previous map, to a mode of 1 or
            // more; the first map only seeds _currentModes.
            if (!hasPrevious || !existed || old == state.CurrentMode || state.CurrentMode < 1) continue;
            AddEvent(
                InputTestEventKind.Encoder, state.EncoderName, string.Format(
                CultureInfo.CurrentCulture, DeviceInputTestStrings.Event_ModeSelectedFormat,
                state.ModeName, state.CurrentMode, state.ModeCount), string.Empty);
            Timeline.Mark(InputTestLane.Encoders, string.Format(
                CultureInfo.CurrentCulture, DeviceInputTestStrings.Marker_ModeFormat,
                state.DisplayNumber, state.ModeName));
        }
    }

    private void CloseButtonEvent(InputTestTileViewModel tile)
    {
        // Only a press that is still open can be closed; after ClearEvents the release is ignored.
        if (!_openEvents.Remove(tile.Number, out var entry)) return;
        if (_hallPressCounts.Remove(tile.Number, out var pressCount)
            && IsHallSensorsOn && _hallLanes.TryGetValue(tile.Number, out var lane)
            && lane.Current is { } releaseCount)
        {
            // e.g. a press at count 300 and a release at count 260 give a delta of 40.
            var delta = Math.Abs(releaseCount - pressCount);
            entry.Description = string.Format(
                CultureInfo.CurrentCulture, DeviceInputTestStrings.Event_PressedReleasedAtHallFormat,
                pressCount, releaseCount);
            entry.DeltaText = string.Format(
                CultureInfo.CurrentCulture, DeviceInputTestStrings.Event_DeltaFormat, delta);
        }
        // A hold format replaces the description with the seconds elapsed since the press event
        // was created.
        if (tile.ReleaseHoldFormat.Length > 0)
            entry.Description = string.Format(
                CultureInfo.CurrentCulture, tile.ReleaseHoldFormat,
                _timeProvider.GetElapsedTime(entry.StartTimestamp).TotalSeconds);
        // A tile with release text also logs a separate release event.
        if (tile.ReleaseText.Length > 0)
            AddEvent(KindOf(tile.Lane), tile.EventInput, tile.ReleaseText, tile.Label);
    }

    private InputTestEventViewModel AddEvent(
        InputTestEventKind kind, string input, string description, string chip,
        AnalogCaptureSources? signal = null)
    {
        // The wall-clock text is for display; the monotonic timestamp is stored for hold
        // durations.
        var entry = new InputTestEventViewModel(
            _timeProvider.GetLocalNow()
                .ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), kind,
            input, description, chip, _timeProvider.GetTimestamp())
        { SignalSource = signal };
        _events.Insert(0, entry);
        // Inserting at the front and trimming the tail keeps the eight newest events.
        if (_events.Count > EventCapacity) _events.RemoveRange(EventCapacity, _events.Count - EventCapacity);
        // During a drain, the row refresh is deferred to the end of the batch.
        if (_drainingJoystickEvents) _eventRowsStale = true;
        else RefreshEventRows();
        return entry;
    }

    /// <summary>
    /// Returns the source of the first analog input triggered by this button, or null.
    /// </summary>
    private AnalogCaptureSources? SignalSourceOf(int button)
        => IsSignalAvailable ? AnalogInputs.FirstOrDefault(input => input.TriggerButton == button)?.Source : null;

    /// <summary>
    /// Returns the clutch source only when it is among the current analog inputs.
    /// </summary>
    private AnalogCaptureSources? SignalSourceOf(AnalogCaptureSources clutch)
        => IsSignalAvailable && AnalogInputs.Any(input => input.Source == clutch) ? clutch : null;

    private void RefreshEventRows()
    {
        _eventRowsStale = false;

        // Rows still showing an event that remains in the log keep it, so only new events take a
        // row and evicted events free theirs.
        Array.Clear(_rowForEvent);
        _freeRows.Clear();
        foreach (var row in RecentEvents)
        {
            var index = row.Entry is null ? -1 : _events.IndexOf(row.Entry);
            if (index >= 0 && _rowForEvent[index] is null) _rowForEvent[index] = row;
            else _freeRows.Add(row);
        }

        var next = 0;
        for (var index = 0; index < _events.Count; index++)
        {
            // Free rows always suffice: there are eight rows and at most eight events, and each
            // event either keeps its row or takes a free one.
            var row = _rowForEvent[index] ?? _freeRows[next++];
            row.Show(_events[index]);
            // e.g. event index 5 lands in grid row 1 of column 2.
            row.GridRow = index % EventColumnLength;
            row.GridColumn = index < EventColumnLength ? 0 : 2;
        }
        // Rows left over show nothing.
        for (; next < _freeRows.Count; next++) _freeRows[next].Show(null);
    }

    private void RefreshCounts()
    {
        // Inactive multiswitch neighbours can never be pressed, so
        // they are left out of the totals entirely.
        static IEnumerable<bool> Latches(IEnumerable<InputTestTileViewModel> tiles)
            => tiles.Where(tile => tile.IsCountable).Select(tile => tile.HasBeenPressed);
        // Hats count only their cardinal cells.
        var hatLatches = Hats.SelectMany(hat => hat.Cardinals).Select(cell => cell.HasBeenPressed);

        WheelButtonsCountText = CountText(Latches(_wheelTiles));
        EncodersCountText = CountText(Latches(_encoderTiles));
        UltraLinkCountText = CountText(Latches(_ultraLinkTiles));
        HatsCountText = CountText(hatLatches);

        // The total also includes the clutch buttons, which have no group count of their own.
        var all = Latches(_wheelTiles.Concat(ClutchButtons).Concat(_encoderTiles)
            .Concat(_ultraLinkTiles)).Concat(hatLatches).ToArray();
        LatchedCount = all.Count(latched => latched);
        CountableCount = all.Length;
        TotalCountText = string.Format(
            CultureInfo.CurrentCulture, DeviceInputTestStrings.Count_TotalFormat,
            all.Count(latched => latched), all.Length);
    }

    private Task OnButtonStateChanged(JoystickOffset offset, int value)
    {
        // Button offsets run in steps of one from Buttons0, so the first button becomes number 1.
        var number = (int)offset - (int)JoystickOffset.Buttons0 + 1;
        var isPressed = (value & ButtonPressedValue) != 0;
        RunOnDispatcher(() => ApplyButton(number, isPressed));
        return Task.CompletedTask;
    }

    private Task OnPovStateChanged(JoystickOffset offset, int value)
    {
        // POV offsets are four apart, so the division gives the hat index from 0.
        var index = ((int)offset - (int)JoystickOffset.PointOfViewControllers0) / 4;
        var direction = ToDirection(value);
        RunOnDispatcher(() => ApplyHat(index, direction));
        return Task.CompletedTask;
    }

    private void OnJoystickPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_joystick is null) return;
        // Clutch1Percent feeds the left pedal and Clutch2Percent the right; the value and
        // timestamp are read before marshalling.
        if (e.PropertyName == nameof(IJoystickDevice.Clutch1Percent))
        {
            var percent = _joystick.Clutch1Percent;
            var arrived = _timeProvider.GetTimestamp();
            RunOnDispatcher(() => ApplyClutch(false, percent, arrived));
        }
        else if (e.PropertyName == nameof(IJoystickDevice.Clutch2Percent))
        {
            var percent = _joystick.Clutch2Percent;
            var arrived = _timeProvider.GetTimestamp();
            RunOnDispatcher(() => ApplyClutch(true, percent, arrived));
        }
    }

    private void RunOnDispatcher(System.Action action)
    {
        // On the dispatcher thread, or with no dispatcher, the action runs at once.
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            action();
            return;
        }
        _pendingJoystickEvents.Enqueue(action);
        // Only the enqueue that flips the flag from 0 schedules a drain; later ones ride on it.
        if (Interlocked.Exchange(ref _joystickDrainQueued, 1) == 0) _dispatcher.InvokeAsync(DrainJoystickEvents);
    }

    private void DrainJoystickEvents()
    {
        // The flag is reset before draining, so an action enqueued during the loop is either
        // dequeued by it or schedules a fresh drain.
        Volatile.Write(ref _joystickDrainQueued, 0);
        _drainingJoystickEvents = true;
        try { while (_pendingJoystickEvents.TryDequeue(out var action)) action(); }
        finally { _drainingJoystickEvents = false; }
        // One row refresh covers every event added during the batch.
        if (_eventRowsStale) RefreshEventRows();
    }

    /// <summary>
    /// Re-renders every Hall paddle reading; the clutch lanes replay their last count when turned
    /// on and hide when turned off.
    /// </summary>
    partial void OnIsHallSensorsOnChanged(bool value)
    {
        Timeline.IsHallEnabled = value;
        foreach (var (number, tile) in _hallTiles) ShowHallReading(_hallLanes[number], tile);
        foreach (var lane in new[] { LeftClutchHall, RightClutchHall })
        {
            if (lane is null) continue;
            if (value && lane.Current is { } current) lane.Record(current);
            else lane.Hide();
        }
    }

    /// <summary>
    /// Per-rotary burst state: the time and direction of the last detent, the acceleration streak,
    /// and the running burst with its log event.
    /// </summary>
    private sealed class RotaryState
    {
        public long? LastDetent { get; set; }

        public bool IsClockwise { get; set; }

        public int Intervals { get; set; }

        public InputTimelineBurst? Burst { get; set; }

        public InputTestEventViewModel? Event { get; set; }
    }
}
