/*
 * Exposes every field of a debug telemetry source as bindable properties and keeps them mirrored
 * in both directions with the telemetry API registered under the "Debug" key. Each property's
 * change hook pushes the whole view-model state into the API through SyncToApi. The API's
 * PropertyChanged event pulls the whole state back through SyncFromApi. The shared _isSyncing flag
 * stops either copy from starting the other while it runs. Slider descriptors are built once in
 * the constructor, grouped by panel, and read and write the properties through delegates that
 * convert the slider's double to float or to a rounded int. Commands apply API presets and re-read
 * the state, start or stop an optional animator, and leaving the view stops animation, clears
 * telemetry and detaches from the API event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.GameTelemetry;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient)]
public partial class DebugTelemetryViewModel : ViewModelBase
{
    /// <summary>
    /// Optional. When no animator is supplied, both start commands return without doing anything,
    /// and stopping only resets IsAnimating and clears the API telemetry.
    /// </summary>
    private readonly DebugTelemetryAnimator? _animator;
    /// <summary>
    /// Held as the concrete debug type rather than the interface, because this class reads and
    /// writes its settable members and calls its preset, clear and emit methods.
    /// </summary>
    private readonly DebugTelemetryApi _debugApi;
    /// <summary>
    /// Kept in a field so the same delegate instance can be removed from the API's PropertyChanged
    /// event in OnNavigatedFromAsync. A fresh lambda written there would not match this
    /// subscription and would detach nothing.
    /// </summary>
    private readonly PropertyChangedEventHandler _apiPropertyChangedHandler;
    /// <summary>
    /// True while either sync method is copying values. SyncToApi returns early when it is set, and
    /// the API event handler skips SyncFromApi when it is set. This way assignments made during one
    /// copy never start a copy in the other direction.
    /// </summary>
    private bool _isSyncing;

    /// <summary>
    /// Each [ObservableProperty] partial property gets a toolkit-generated setter. When the new
    /// value differs from the old one, it raises change notification and calls the matching
    /// OnXxxChanged hook at the bottom of this class, which pushes state to the API.
    /// </summary>
    [ObservableProperty]
    public partial float Speed { get; set; }

    [ObservableProperty]
    public partial float Rpm { get; set; }

    [ObservableProperty]
    public partial int Gear { get; set; }

    [ObservableProperty]
    public partial float ThrottlePercent { get; set; }

    [ObservableProperty]
    public partial float BrakePercent { get; set; }

    [ObservableProperty]
    public partial float ClutchPercent { get; set; }

    [ObservableProperty]
    public partial bool IsTelemetryActive { get; set; }

    /// <summary>
    /// IsAnimating has no change hook below, so it is never written to the API, and SyncFromApi
    /// never reads it. Only the two start commands and StopAnimationAndIdle assign it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAnimating { get; set; }

    /// <summary>
    /// Read straight from the API on every access, and raises no change notification of its own.
    /// The RPM slider's maximum delegate calls this getter, so it gets the current API value each
    /// time it is evaluated.
    /// </summary>
    public float MaxRpm
    {
        get => _debugApi.MaxRpm;
    }

    /// <summary>
    /// The initial values on these properties last only until the end of construction. The
    /// constructor calls SyncFromApi, which assigns every synced property from the API.
    /// </summary>
    [ObservableProperty]
    public partial string SimId { get; set; } = "Debug";

    [ObservableProperty]
    public partial string CarPath { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CarName { get; set; } = "Debug Car";

    [ObservableProperty]
    public partial int Position { get; set; } = 1;

    [ObservableProperty]
    public partial int TotalCars { get; set; } = 20;

    [ObservableProperty]
    public partial int CurrentLap { get; set; } = 1;

    [ObservableProperty]
    public partial int TotalLaps { get; set; } = 10;

    [ObservableProperty]
    public partial float SessionTimeRemaining { get; set; } = 3600f;

    [ObservableProperty]
    public partial float DeltaToBest { get; set; }

    [ObservableProperty]
    public partial float FuelLevel { get; set; } = 50f;

    [ObservableProperty]
    public partial float FuelPerLap { get; set; } = 2.5f;

    [ObservableProperty]
    public partial float FuelLapsRemaining { get; set; } = 20f;

    /// <summary>
    /// Kept as a percentage here while the API holds a fraction. SyncFromApi multiplies by 100 and
    /// SyncToApi divides by 100, so an API value of 0.55 shows as 55, and a slider value of 60 is
    /// written back as 0.6.
    /// </summary>
    [ObservableProperty]
    public partial float BrakeBias { get; set; } = 55f;

    [ObservableProperty]
    public partial int TractionControlLevel { get; set; } = 3;

    [ObservableProperty]
    public partial int TractionControlLevel2 { get; set; }

    [ObservableProperty]
    public partial int TractionControlLevel3 { get; set; }

    [ObservableProperty]
    public partial int AbsLevel { get; set; } = 2;

    [ObservableProperty]
    public partial int EngineMap { get; set; } = 1;

    [ObservableProperty]
    public partial float TrackTemp { get; set; } = 28f;

    [ObservableProperty]
    public partial float AirTemp { get; set; } = 22f;

    [ObservableProperty]
    public partial float WaterTemp { get; set; } = 85f;

    [ObservableProperty]
    public partial float OilTemp { get; set; } = 95f;

    [ObservableProperty]
    public partial float BestLapTimeSeconds { get; set; } = 92.5f;

    [ObservableProperty]
    public partial float LastLapTimeSeconds { get; set; } = 93.2f;

    [ObservableProperty]
    public partial bool FlagYellow { get; set; } = false;

    [ObservableProperty]
    public partial bool FlagBlue { get; set; } = false;

    [ObservableProperty]
    public partial bool FlagWhite { get; set; } = false;

    [ObservableProperty]
    public partial bool FlagBlack { get; set; } = false;

    [ObservableProperty]
    public partial bool FlagRed { get; set; } = false;

    [ObservableProperty]
    public partial bool FlagOrange { get; set; } = false;

    [ObservableProperty]
    public partial bool FlagCheckered { get; set; } = false;

    [ObservableProperty]
    public partial bool PitLimiterActive { get; set; } = false;

    [ObservableProperty]
    public partial bool InPitLane { get; set; } = false;

    [ObservableProperty]
    public partial bool InPitBox { get; set; } = false;

    [ObservableProperty]
    public partial bool IsRepairing { get; set; } = false;

    [ObservableProperty]
    public partial float RequiredRepairTimeRemaining { get; set; } = 0f;

    [ObservableProperty]
    public partial float OptionalRepairTimeRemaining { get; set; } = 0f;

    [ObservableProperty]
    public partial bool IsBeingTowed { get; set; } = false;

    [ObservableProperty]
    public partial bool LowFuelWarning { get; set; } = false;

    [ObservableProperty]
    public partial float GapAhead { get; set; } = 0f;

    [ObservableProperty]
    public partial float GapBehind { get; set; } = 0f;

    [ObservableProperty]
    public partial int IncidentCount { get; set; } = 0;

    /// <summary>
    /// Uses the coding given in the spotter slider's hint, under which the default 1 means clear.
    /// </summary>
    [ObservableProperty]
    public partial int CarLeftRight { get; set; } = 1;

    [ObservableProperty]
    public partial bool SpotterCarLeft { get; set; } = false;

    [ObservableProperty]
    public partial bool SpotterCarRight { get; set; } = false;

    /// <summary>
    /// Uses the coding given in the session state slider's hint, under which the default 4 means
    /// Racing.
    /// </summary>
    [ObservableProperty]
    public partial int SessionState { get; set; } = 4;

    /// <summary>
    /// The session slider's hint defines -1 as timed or unlimited, and that slider's minimum of -1
    /// keeps this value reachable.
    /// </summary>
    [ObservableProperty]
    public partial int SessionLapsRemaining { get; set; } = -1;

    [ObservableProperty]
    public partial bool IsOnTrack { get; set; } = true;

    [ObservableProperty]
    public partial bool IsInGarage { get; set; } = false;

    [ObservableProperty]
    public partial bool IgnitionOn { get; set; } = true;

    [ObservableProperty]
    public partial float ManifoldPressure { get; set; } = 101.3f;

    [ObservableProperty]
    public partial float Voltage { get; set; } = 14.2f;

    [ObservableProperty]
    public partial float FuelToAdd { get; set; } = 0f;

    [ObservableProperty]
    public partial bool InPitWindow { get; set; } = false;

    [ObservableProperty]
    public partial int PitStopsNeeded { get; set; } = 0;

    /// <summary>
    /// Each group is built once in the constructor and never replaced. AllSliderItems holds these
    /// same item instances in one flat list.
    /// </summary>
    public IReadOnlyList<DebugTelemetrySliderItem> CoreSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> PositionSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> LapSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> GapSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> LapTimeSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> SessionStateSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> FuelSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> FuelStrategySliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> CarSettingSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> TractionControlSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> OtherCarSettingSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> EngineSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> TemperatureSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> RepairSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> SpotterSliderItems { get; }

    public IReadOnlyList<DebugTelemetrySliderItem> AllSliderItems { get; }

    /// <summary>
    /// The keyed-service attribute makes the container resolve the IGameTelemetryApi registered
    /// under the "Debug" key. The animator parameter defaults to null, so the view model works
    /// without one.
    /// </summary>
    public DebugTelemetryViewModel(
        [FromKeyedServices("Debug")] IGameTelemetryApi debugApi,
        DebugTelemetryAnimator? animator = null)
    {
        // A null argument throws ArgumentNullException. A non-null implementation of another type
        // makes the cast throw InvalidCastException, so the "Debug" key must resolve to a
        // DebugTelemetryApi.
        _debugApi = (DebugTelemetryApi)(debugApi ?? throw new ArgumentNullException(nameof(debugApi)));
        _animator = animator;
        // The slider factories only capture delegates over this instance's properties and read no
        // values yet, so building them before the first sync is harmless.
        CoreSliderItems = CreateCoreSliderItems();
        PositionSliderItems = CreatePositionSliderItems();
        LapSliderItems = CreateLapSliderItems();
        GapSliderItems = CreateGapSliderItems();
        LapTimeSliderItems = CreateLapTimeSliderItems();
        SessionStateSliderItems = CreateSessionStateSliderItems();
        FuelSliderItems = CreateFuelSliderItems();
        FuelStrategySliderItems = CreateFuelStrategySliderItems();
        CarSettingSliderItems = CreateCarSettingSliderItems();
        TractionControlSliderItems = CreateTractionControlSliderItems();
        OtherCarSettingSliderItems = CreateOtherCarSettingSliderItems();
        EngineSliderItems = CreateEngineSliderItems();
        TemperatureSliderItems = CreateTemperatureSliderItems();
        RepairSliderItems = CreateRepairSliderItems();
        SpotterSliderItems = CreateSpotterSliderItems();
        // The flat list spreads the groups in this order. A new group created above appears in
        // AllSliderItems only if it is also spread here.
        AllSliderItems =
        [
            .. CoreSliderItems,
            .. PositionSliderItems,
            .. LapSliderItems,
            .. GapSliderItems,
            .. LapTimeSliderItems,
            .. SessionStateSliderItems,
            .. FuelSliderItems,
            .. FuelStrategySliderItems,
            .. CarSettingSliderItems,
            .. TractionControlSliderItems,
            .. OtherCarSettingSliderItems,
            .. EngineSliderItems,
            .. TemperatureSliderItems,
            .. RepairSliderItems,
            .. SpotterSliderItems
        ];
        // Pulls API state before subscribing. While this first copy runs, _isSyncing is true, so
        // every change hook's SyncToApi returns at once and nothing is written back to the API
        // during construction.
        SyncFromApi();
        // Ignores which API property changed and re-reads the whole state. It is skipped while
        // _isSyncing is set, which covers any events the API raises while SyncToApi is writing
        // into it.
        _apiPropertyChangedHandler = (_, e) =>
        {
            if (!_isSyncing)
            {
                SyncFromApi();
            }
        };
        // The subscription stays active until OnNavigatedFromAsync removes it with the stored
        // delegate.
        _debugApi.PropertyChanged += _apiPropertyChangedHandler;
    }

    /// <summary>
    /// Builds the core driving sliders. The pedal sliders run 0 to 100 because this view model
    /// keeps pedals as percentages, while the API holds fractions.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateCoreSliderItems()
    {
        // Unlike the fixed maxima elsewhere, the RPM slider's maximum delegate reads MaxRpm from
        // the API each time it is evaluated, so it follows whatever MaxRpm the API currently
        // reports.
        return
        [
            CreateFloatSlider(
                label: "Speed",
                valuePropertyName: nameof(Speed),
                getValue: () => Speed,
                setValue: value => Speed = value,
                minimum: 0,
                getMaximum: () => 350,
                valueFormat: "{0:0} km/h"),

            CreateFloatSlider(
                label: "RPM",
                valuePropertyName: nameof(Rpm),
                getValue: () => Rpm,
                setValue: value => Rpm = value,
                minimum: 0,
                getMaximum: () => MaxRpm,
                valueFormat: "{0:0}"),

            CreateFloatSlider(
                label: "Throttle",
                valuePropertyName: nameof(ThrottlePercent),
                getValue: () => ThrottlePercent,
                setValue: value => ThrottlePercent = value,
                minimum: 0,
                getMaximum: () => 100,
                valueFormat: "{0:0}%"),

            CreateFloatSlider(
                label: "Brake",
                valuePropertyName: nameof(BrakePercent),
                getValue: () => BrakePercent,
                setValue: value => BrakePercent = value,
                minimum: 0,
                getMaximum: () => 100,
                valueFormat: "{0:0}%"),

            CreateFloatSlider(
                label: "Clutch",
                valuePropertyName: nameof(ClutchPercent),
                getValue: () => ClutchPercent,
                setValue: value => ClutchPercent = value,
                minimum: 0,
                getMaximum: () => 100,
                valueFormat: "{0:0}%")
        ];
    }

    /// <summary>
    /// Position's upper bound is TotalCars, read through a delegate. With 20 cars the range is 1 to
    /// 20, and after TotalCars becomes 30 the next evaluation gives 30. nameof(TotalCars) is also
    /// passed to the item as maximumPropertyName. This method does not adjust Position when
    /// TotalCars is set below it.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreatePositionSliderItems()
    {
        // Both integer sliders snap to whole steps of 1. CreateIntSlider additionally rounds any
        // fractional value that arrives.
        return
        [
            CreateIntSlider(
                label: "Position",
                valuePropertyName: nameof(Position),
                getValue: () => Position,
                setValue: value => Position = value,
                minimum: 1,
                getMaximum: () => TotalCars,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1,
                maximumPropertyName: nameof(TotalCars)),

            CreateIntSlider(
                label: "Total Cars",
                valuePropertyName: nameof(TotalCars),
                getValue: () => TotalCars,
                setValue: value => TotalCars = value,
                minimum: 1,
                getMaximum: () => 60,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1)
        ];
    }

    /// <summary>
    /// Builds the lap sliders. TotalLaps may be set to 0, while CurrentLap cannot go below 1. The
    /// delta format has three sections, so 0.25 shows as "+0.250", -0.25 shows as "-0.250" and zero
    /// shows as "0.000".
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateLapSliderItems()
    {
        return
        [
            CreateIntSlider(
                label: "Current Lap",
                valuePropertyName: nameof(CurrentLap),
                getValue: () => CurrentLap,
                setValue: value => CurrentLap = value,
                minimum: 1,
                getMaximum: () => 100,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1),

            CreateIntSlider(
                label: "Total Laps",
                valuePropertyName: nameof(TotalLaps),
                getValue: () => TotalLaps,
                setValue: value => TotalLaps = value,
                minimum: 0,
                getMaximum: () => 100,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1),

            CreateFloatSlider(
                label: "Session Time Remaining (sec)",
                valuePropertyName: nameof(SessionTimeRemaining),
                getValue: () => SessionTimeRemaining,
                setValue: value => SessionTimeRemaining = value,
                minimum: 0,
                getMaximum: () => 7200,
                valueFormat: "{0:0}"),

            CreateFloatSlider(
                label: "Delta to Best (sec)",
                valuePropertyName: nameof(DeltaToBest),
                getValue: () => DeltaToBest,
                setValue: value => DeltaToBest = value,
                minimum: -10,
                getMaximum: () => 10,
                valueFormat: "{0:+0.000;-0.000;0.000}")
        ];
    }

    /// <summary>
    /// Builds the gap and incident sliders. Gaps are floats from 0 to 60 seconds shown with three
    /// decimals, so 1.5 displays as "1.500". Incidents are whole numbers from 0 to 25.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateGapSliderItems()
    {
        return
        [
            CreateFloatSlider(
                label: "Gap Ahead (sec)",
                valuePropertyName: nameof(GapAhead),
                getValue: () => GapAhead,
                setValue: value => GapAhead = value,
                minimum: 0,
                getMaximum: () => 60,
                valueFormat: "{0:0.000}"),

            CreateFloatSlider(
                label: "Gap Behind (sec)",
                valuePropertyName: nameof(GapBehind),
                getValue: () => GapBehind,
                setValue: value => GapBehind = value,
                minimum: 0,
                getMaximum: () => 60,
                valueFormat: "{0:0.000}"),

            CreateIntSlider(
                label: "Incidents",
                valuePropertyName: nameof(IncidentCount),
                getValue: () => IncidentCount,
                setValue: value => IncidentCount = value,
                minimum: 0,
                getMaximum: () => 25,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1)
        ];
    }

    /// <summary>
    /// Builds the lap time sliders. Both run from 30 to 300 seconds, which brackets the defaults of
    /// 92.5 and 93.2. Nothing in this class keeps the best lap at or below the last lap.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateLapTimeSliderItems()
    {
        return
        [
            CreateFloatSlider(
                label: "Best Lap Time (sec)",
                valuePropertyName: nameof(BestLapTimeSeconds),
                getValue: () => BestLapTimeSeconds,
                setValue: value => BestLapTimeSeconds = value,
                minimum: 30,
                getMaximum: () => 300,
                valueFormat: "{0:0.000}"),

            CreateFloatSlider(
                label: "Last Lap Time (sec)",
                valuePropertyName: nameof(LastLapTimeSeconds),
                getValue: () => LastLapTimeSeconds,
                setValue: value => LastLapTimeSeconds = value,
                minimum: 30,
                getMaximum: () => 300,
                valueFormat: "{0:0.000}")
        ];
    }

    /// <summary>
    /// Builds the session state sliders. The hint strings carry the meaning of each integer code to
    /// the UI, and the laps-remaining slider starts at -1 so the timed or unlimited value can be
    /// chosen.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateSessionStateSliderItems()
    {
        return
        [
            CreateIntSlider(
                label: "Session State",
                valuePropertyName: nameof(SessionState),
                getValue: () => SessionState,
                setValue: value => SessionState = value,
                minimum: 0,
                getMaximum: () => 6,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1,
                hint: "0=Invalid, 1=GetInCar, 2=Warmup, 3=ParadeLaps, 4=Racing, 5=Checkered, 6=CoolDown"),

            CreateIntSlider(
                label: "Session Laps Remaining",
                valuePropertyName: nameof(SessionLapsRemaining),
                getValue: () => SessionLapsRemaining,
                setValue: value => SessionLapsRemaining = value,
                minimum: -1,
                getMaximum: () => 100,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1,
                hint: "-1 = timed/unlimited")
        ];
    }

    /// <summary>
    /// Builds the fuel sliders, each independent. The defaults agree (50 L at 2.5 L per lap is 20
    /// laps), but moving FuelLevel or FuelPerLap does not recompute FuelLapsRemaining anywhere in
    /// this class.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateFuelSliderItems()
    {
        return
        [
            CreateFloatSlider(
                label: "Fuel Level (L)",
                valuePropertyName: nameof(FuelLevel),
                getValue: () => FuelLevel,
                setValue: value => FuelLevel = value,
                minimum: 0,
                getMaximum: () => 120,
                valueFormat: "{0:0.0}"),

            CreateFloatSlider(
                label: "Fuel Per Lap (L)",
                valuePropertyName: nameof(FuelPerLap),
                getValue: () => FuelPerLap,
                setValue: value => FuelPerLap = value,
                minimum: 0,
                getMaximum: () => 10,
                valueFormat: "{0:0.00}"),

            CreateFloatSlider(
                label: "Fuel Laps Remaining",
                valuePropertyName: nameof(FuelLapsRemaining),
                getValue: () => FuelLapsRemaining,
                setValue: value => FuelLapsRemaining = value,
                minimum: 0,
                getMaximum: () => 50,
                valueFormat: "{0:0.0}")
        ];
    }

    /// <summary>
    /// Builds the fuel strategy sliders. Fuel to add shares the 0 to 120 L range of the fuel level
    /// slider, and pit stops needed is a whole number from 0 to 5.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateFuelStrategySliderItems()
    {
        return
        [
            CreateFloatSlider(
                label: "Fuel to Add (L)",
                valuePropertyName: nameof(FuelToAdd),
                getValue: () => FuelToAdd,
                setValue: value => FuelToAdd = value,
                minimum: 0,
                getMaximum: () => 120,
                valueFormat: "{0:0.0}"),

            CreateIntSlider(
                label: "Pit Stops Needed",
                valuePropertyName: nameof(PitStopsNeeded),
                getValue: () => PitStopsNeeded,
                setValue: value => PitStopsNeeded = value,
                minimum: 0,
                getMaximum: () => 5,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1)
        ];
    }

    /// <summary>
    /// Builds the brake bias slider in percent from 40 to 70. SyncToApi writes that range to the
    /// API as 0.40 to 0.70.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateCarSettingSliderItems()
    {
        return
        [
            CreateFloatSlider(
                label: "Brake Bias (%)",
                valuePropertyName: nameof(BrakeBias),
                getValue: () => BrakeBias,
                setValue: value => BrakeBias = value,
                minimum: 40,
                getMaximum: () => 70,
                valueFormat: "{0:0.0}")
        ];
    }

    /// <summary>
    /// Builds the three traction control sliders. Each is an independent whole-number level from 0
    /// to 12, and no level constrains another.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateTractionControlSliderItems()
    {
        return
        [
            CreateIntSlider(
                label: "TC Level",
                valuePropertyName: nameof(TractionControlLevel),
                getValue: () => TractionControlLevel,
                setValue: value => TractionControlLevel = value,
                minimum: 0,
                getMaximum: () => 12,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1),

            CreateIntSlider(
                label: "TC2 Level",
                valuePropertyName: nameof(TractionControlLevel2),
                getValue: () => TractionControlLevel2,
                setValue: value => TractionControlLevel2 = value,
                minimum: 0,
                getMaximum: () => 12,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1),

            CreateIntSlider(
                label: "TC3 Level",
                valuePropertyName: nameof(TractionControlLevel3),
                getValue: () => TractionControlLevel3,
                setValue: value => TractionControlLevel3 = value,
                minimum: 0,
                getMaximum: () => 12,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1)
        ];
    }

    /// <summary>
    /// Builds the ABS and engine map sliders. ABS runs 0 to 12 and engine map runs 0 to 10, both
    /// snapped to whole steps.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateOtherCarSettingSliderItems()
    {
        return
        [
            CreateIntSlider(
                label: "ABS Level",
                valuePropertyName: nameof(AbsLevel),
                getValue: () => AbsLevel,
                setValue: value => AbsLevel = value,
                minimum: 0,
                getMaximum: () => 12,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1),

            CreateIntSlider(
                label: "Engine Map",
                valuePropertyName: nameof(EngineMap),
                getValue: () => EngineMap,
                setValue: value => EngineMap = value,
                minimum: 0,
                getMaximum: () => 10,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1)
        ];
    }

    /// <summary>
    /// Builds the engine sliders. Manifold pressure runs 0 to 400 kPa, and its default of 101.3
    /// sits near the bottom of that range. Voltage is limited to 8 to 18 V.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateEngineSliderItems()
    {
        return
        [
            CreateFloatSlider(
                label: "Manifold Pressure (kPa)",
                valuePropertyName: nameof(ManifoldPressure),
                getValue: () => ManifoldPressure,
                setValue: value => ManifoldPressure = value,
                minimum: 0,
                getMaximum: () => 400,
                valueFormat: "{0:0.0}"),

            CreateFloatSlider(
                label: "Voltage (V)",
                valuePropertyName: nameof(Voltage),
                getValue: () => Voltage,
                setValue: value => Voltage = value,
                minimum: 8,
                getMaximum: () => 18,
                valueFormat: "{0:0.0}")
        ];
    }

    /// <summary>
    /// Builds the temperature sliders. Only the air temperature slider reaches below zero. Water
    /// and oil both start at 50, so their sliders cannot show a cold engine.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateTemperatureSliderItems()
    {
        return
        [
            CreateFloatSlider(
                label: "Track Temp (C)",
                valuePropertyName: nameof(TrackTemp),
                getValue: () => TrackTemp,
                setValue: value => TrackTemp = value,
                minimum: 0,
                getMaximum: () => 60,
                valueFormat: "{0:0}"),

            CreateFloatSlider(
                label: "Air Temp (C)",
                valuePropertyName: nameof(AirTemp),
                getValue: () => AirTemp,
                setValue: value => AirTemp = value,
                minimum: -10,
                getMaximum: () => 45,
                valueFormat: "{0:0}"),

            CreateFloatSlider(
                label: "Water Temp (C)",
                valuePropertyName: nameof(WaterTemp),
                getValue: () => WaterTemp,
                setValue: value => WaterTemp = value,
                minimum: 50,
                getMaximum: () => 130,
                valueFormat: "{0:0}"),

            CreateFloatSlider(
                label: "Oil Temp (C)",
                valuePropertyName: nameof(OilTemp),
                getValue: () => OilTemp,
                setValue: value => OilTemp = value,
                minimum: 50,
                getMaximum: () => 150,
                valueFormat: "{0:0}")
        ];
    }

    /// <summary>
    /// Builds the repair time sliders. The repair times are plain values from 0 to 120 seconds, and
    /// moving them does not change IsRepairing.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateRepairSliderItems()
    {
        return
        [
            CreateFloatSlider(
                label: "Required Repair Time (sec)",
                valuePropertyName: nameof(RequiredRepairTimeRemaining),
                getValue: () => RequiredRepairTimeRemaining,
                setValue: value => RequiredRepairTimeRemaining = value,
                minimum: 0,
                getMaximum: () => 120,
                valueFormat: "{0:0.0}"),

            CreateFloatSlider(
                label: "Optional Repair Time (sec)",
                valuePropertyName: nameof(OptionalRepairTimeRemaining),
                getValue: () => OptionalRepairTimeRemaining,
                setValue: value => OptionalRepairTimeRemaining = value,
                minimum: 0,
                getMaximum: () => 120,
                valueFormat: "{0:0.0}")
        ];
    }

    /// <summary>
    /// The only spotter slider is the coded left/right state. SpotterCarLeft and SpotterCarRight
    /// have no slider, and nothing here derives them from CarLeftRight.
    /// </summary>
    private IReadOnlyList<DebugTelemetrySliderItem> CreateSpotterSliderItems()
    {
        return
        [
            CreateIntSlider(
                label: "Car Left/Right State",
                valuePropertyName: nameof(CarLeftRight),
                getValue: () => CarLeftRight,
                setValue: value => CarLeftRight = value,
                minimum: 0,
                getMaximum: () => 6,
                valueFormat: "{0:0}",
                isSnapToTickEnabled: true,
                tickFrequency: 1,
                hint: "0=off, 1=clear, 2=car left, 3=car right, 4=both sides, 5=2-wide left, 6=2-wide right"),
        ];
    }

    /// <summary>
    /// Adapts float property delegates to the double-based getters and setters the slider item
    /// takes. Writes narrow the slider's double to the nearest float before assigning the property,
    /// so the property's change hook sees a float value.
    /// </summary>
    private DebugTelemetrySliderItem CreateFloatSlider(
        string label,
        string valuePropertyName,
        System.Func<float> getValue,
        System.Action<float> setValue,
        double minimum,
        System.Func<double> getMaximum,
        string valueFormat,
        bool isSnapToTickEnabled = false,
        double tickFrequency = 1,
        string? hint = null,
        string? maximumPropertyName = null)
    {
        // The item receives this view model as its first argument. The getter lambda widens the
        // float to double implicitly.
        return new DebugTelemetrySliderItem(
            this,
            label,
            valuePropertyName,
            minimum,
            getMaximum,
            getValue: () => getValue(),
            setValue: value => setValue((float)value),
            valueFormat,
            isSnapToTickEnabled,
            tickFrequency,
            hint,
            maximumPropertyName);
    }

    /// <summary>
    /// Same adaptation for int properties. Incoming doubles are rounded half away from zero before
    /// the cast, so 2.5 becomes 3, 3.5 becomes 4, -0.5 becomes -1 and 4.49 becomes 4, where the
    /// default banker's rounding would turn 2.5 into 2.
    /// </summary>
    private DebugTelemetrySliderItem CreateIntSlider(
        string label,
        string valuePropertyName,
        System.Func<int> getValue,
        System.Action<int> setValue,
        double minimum,
        System.Func<double> getMaximum,
        string valueFormat,
        bool isSnapToTickEnabled = false,
        double tickFrequency = 1,
        string? hint = null,
        string? maximumPropertyName = null)
    {
        // Rounding happens before the int cast, so the cast never truncates a fraction. A snapped
        // value like 7.0 passes through unchanged.
        return new DebugTelemetrySliderItem(
            this,
            label,
            valuePropertyName,
            minimum,
            getMaximum,
            getValue: () => getValue(),
            setValue: value => setValue((int)System.Math.Round(value, System.MidpointRounding.AwayFromZero)),
            valueFormat,
            isSnapToTickEnabled,
            tickFrequency,
            hint,
            maximumPropertyName);
    }

    /// <summary>
    /// Copies every API member into the matching property. The flag is raised first so each
    /// property's change hook, which calls SyncToApi, returns at once instead of writing a
    /// half-updated state back into the API.
    /// </summary>
    private void SyncFromApi()
    {
        _isSyncing = true;
        try
        {
            Speed = _debugApi.Speed;
            Rpm = _debugApi.Rpm;
            Gear = _debugApi.Gear;
            // The API holds pedal inputs as fractions. A throttle of 0.75 becomes 75 here,
            // matching the 0 to 100 slider range.
            ThrottlePercent = _debugApi.ThrottlePercentage * 100f;
            BrakePercent = _debugApi.BrakePercentage * 100f;
            ClutchPercent = _debugApi.ClutchPercentage * 100f;
            // Telemetry counts as active exactly when the API's IsNull flag is false.
            IsTelemetryActive = !_debugApi.IsNull;
            SimId = _debugApi.SimId;
            CarPath = _debugApi.CarPath;
            CarName = _debugApi.CarName;
            Position = _debugApi.Position;
            TotalCars = _debugApi.TotalCars;
            CurrentLap = _debugApi.CurrentLap;
            TotalLaps = _debugApi.TotalLaps;
            SessionTimeRemaining = _debugApi.SessionTimeRemaining;
            DeltaToBest = _debugApi.DeltaToBest;
            FuelLevel = _debugApi.FuelLevel;
            FuelPerLap = _debugApi.FuelPerLap;
            FuelLapsRemaining = _debugApi.FuelLapsRemaining;
            // The API holds brake bias as a fraction, so 0.55 becomes 55 for the 40 to 70 percent
            // slider.
            BrakeBias = _debugApi.BrakeBias * 100f;
            TractionControlLevel = _debugApi.TractionControlLevel;
            TractionControlLevel2 = _debugApi.TractionControlLevel2;
            TractionControlLevel3 = _debugApi.TractionControlLevel3;
            AbsLevel = _debugApi.AbsLevel;
            EngineMap = _debugApi.EngineMap;
            TrackTemp = _debugApi.TrackTemp;
            AirTemp = _debugApi.AirTemp;
            WaterTemp = _debugApi.WaterTemp;
            OilTemp = _debugApi.OilTemp;
            BestLapTimeSeconds = _debugApi.BestLapTimeSeconds;
            LastLapTimeSeconds = _debugApi.LastLapTimeSeconds;
            FlagYellow = _debugApi.FlagYellow;
            FlagBlue = _debugApi.FlagBlue;
            FlagWhite = _debugApi.FlagWhite;
            FlagBlack = _debugApi.FlagBlack;
            FlagRed = _debugApi.FlagRed;
            FlagOrange = _debugApi.FlagOrange;
            FlagCheckered = _debugApi.FlagCheckered;
            PitLimiterActive = _debugApi.PitLimiterActive;
            InPitLane = _debugApi.InPitLane;
            InPitBox = _debugApi.InPitBox;
            IsRepairing = _debugApi.IsRepairing;
            RequiredRepairTimeRemaining = _debugApi.RequiredRepairTimeRemaining;
            OptionalRepairTimeRemaining = _debugApi.OptionalRepairTimeRemaining;
            IsBeingTowed = _debugApi.IsBeingTowed;
            LowFuelWarning = _debugApi.LowFuelWarning;
            GapAhead = _debugApi.GapAhead;
            GapBehind = _debugApi.GapBehind;
            IncidentCount = _debugApi.IncidentCount;
            CarLeftRight = _debugApi.CarLeftRight;
            SpotterCarLeft = _debugApi.SpotterCarLeft;
            SpotterCarRight = _debugApi.SpotterCarRight;
            SessionState = _debugApi.SessionState;
            SessionLapsRemaining = _debugApi.SessionLapsRemaining;
            IsOnTrack = _debugApi.IsOnTrack;
            IsInGarage = _debugApi.IsInGarage;
            IgnitionOn = _debugApi.IgnitionOn;
            ManifoldPressure = _debugApi.ManifoldPressure;
            Voltage = _debugApi.Voltage;
            FuelToAdd = _debugApi.FuelToAdd;
            InPitWindow = _debugApi.InPitWindow;
            PitStopsNeeded = _debugApi.PitStopsNeeded;
        }
        finally
        {
            // Cleared in finally so an exception thrown by any getter or setter cannot leave the
            // flag set. A stuck flag would silence both sync directions for the rest of this
            // instance's life.
            _isSyncing = false;
        }
    }

    /// <summary>
    /// Called from every change hook. It writes the whole view-model state rather than the one
    /// changed property, so moving a single slider reassigns every settable API member listed here.
    /// </summary>
    private void SyncToApi()
    {
        // Returns during SyncFromApi, and during its own run if an API setter somehow leads back
        // into a property change. This is what keeps the two copies from bouncing back and forth.
        if (_isSyncing)
        {
            return;
        }

        // With the flag set, PropertyChanged events the API raises during these writes are ignored
        // by the constructor's handler. Otherwise SyncFromApi could overwrite view-model
        // properties with a mix of old and newly written API values.
        _isSyncing = true;
        try
        {
            _debugApi.Speed = Speed;
            _debugApi.Rpm = Rpm;
            _debugApi.Gear = Gear;
            // Percentages go back to fractions, so a throttle of 40 is stored as 0.4. This is the
            // inverse of the multiplication in SyncFromApi.
            _debugApi.ThrottlePercentage = ThrottlePercent / 100f;
            _debugApi.BrakePercentage = BrakePercent / 100f;
            _debugApi.ClutchPercentage = ClutchPercent / 100f;
            // Inverted the same way as in SyncFromApi, so switching telemetry off sets the API's
            // IsNull to true.
            _debugApi.IsNull = !IsTelemetryActive;
            _debugApi.SimId = SimId;
            _debugApi.CarPath = CarPath;
            _debugApi.CarName = CarName;
            _debugApi.Position = Position;
            _debugApi.TotalCars = TotalCars;
            _debugApi.CurrentLap = CurrentLap;
            _debugApi.TotalLaps = TotalLaps;
            _debugApi.SessionTimeRemaining = SessionTimeRemaining;
            _debugApi.DeltaToBest = DeltaToBest;
            _debugApi.FuelLevel = FuelLevel;
            _debugApi.FuelPerLap = FuelPerLap;
            _debugApi.FuelLapsRemaining = FuelLapsRemaining;
            // Brake bias goes back to a fraction here, so 60 percent is stored as 0.6, mirroring
            // the multiplication by 100 in SyncFromApi.
            _debugApi.BrakeBias = BrakeBias / 100f;
            _debugApi.TractionControlLevel = TractionControlLevel;
            _debugApi.TractionControlLevel2 = TractionControlLevel2;
            _debugApi.TractionControlLevel3 = TractionControlLevel3;
            _debugApi.AbsLevel = AbsLevel;
            _debugApi.EngineMap = EngineMap;
            _debugApi.TrackTemp = TrackTemp;
            _debugApi.AirTemp = AirTemp;
            _debugApi.WaterTemp = WaterTemp;
            _debugApi.OilTemp = OilTemp;
            _debugApi.BestLapTimeSeconds = BestLapTimeSeconds;
            _debugApi.LastLapTimeSeconds = LastLapTimeSeconds;
            _debugApi.FlagYellow = FlagYellow;
            _debugApi.FlagBlue = FlagBlue;
            _debugApi.FlagWhite = FlagWhite;
            _debugApi.FlagBlack = FlagBlack;
            _debugApi.FlagRed = FlagRed;
            _debugApi.FlagOrange = FlagOrange;
            _debugApi.FlagCheckered = FlagCheckered;
            _debugApi.PitLimiterActive = PitLimiterActive;
            _debugApi.InPitLane = InPitLane;
            _debugApi.InPitBox = InPitBox;
            _debugApi.IsRepairing = IsRepairing;
            _debugApi.RequiredRepairTimeRemaining = RequiredRepairTimeRemaining;
            _debugApi.OptionalRepairTimeRemaining = OptionalRepairTimeRemaining;
            _debugApi.IsBeingTowed = IsBeingTowed;
            _debugApi.LowFuelWarning = LowFuelWarning;
            _debugApi.GapAhead = GapAhead;
            _debugApi.GapBehind = GapBehind;
            _debugApi.IncidentCount = IncidentCount;
            _debugApi.CarLeftRight = CarLeftRight;
            _debugApi.SpotterCarLeft = SpotterCarLeft;
            _debugApi.SpotterCarRight = SpotterCarRight;
            _debugApi.SessionState = SessionState;
            _debugApi.SessionLapsRemaining = SessionLapsRemaining;
            _debugApi.IsOnTrack = IsOnTrack;
            _debugApi.IsInGarage = IsInGarage;
            _debugApi.IgnitionOn = IgnitionOn;
            _debugApi.ManifoldPressure = ManifoldPressure;
            _debugApi.Voltage = Voltage;
            _debugApi.FuelToAdd = FuelToAdd;
            _debugApi.InPitWindow = InPitWindow;
            _debugApi.PitStopsNeeded = PitStopsNeeded;
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// Takes the gear as a string command parameter. "3" gives 3 and "-1" gives -1, since
    /// int.TryParse accepts a leading minus, while "N" or an empty string leaves Gear unchanged. A
    /// parsed value equal to the current gear raises no change and triggers no sync.
    /// </summary>
    [RelayCommand]
    private void SetGear(string gearValue)
    {
        if (int.TryParse(gearValue, out int newGear))
        {
            Gear = newGear;
        }
    }

    /// <summary>
    /// Applies the preset in the API, then re-reads it explicitly, so the view model reflects the
    /// preset even if the API raises no events. If it does raise them, the handler may have synced
    /// already, and this second pass assigns the same values, which the toolkit's setters skip.
    /// </summary>
    [RelayCommand]
    private void ApplyHighSpeedPreset()
    {
        _debugApi.SetHighSpeedPreset();
        SyncFromApi();
    }

    /// <summary>
    /// Same pattern as the high-speed preset: the API changes first, then the view model copies the
    /// whole state back.
    /// </summary>
    [RelayCommand]
    private void ApplyHeavyBrakingPreset()
    {
        _debugApi.SetHeavyBrakingPreset();
        SyncFromApi();
    }

    /// <summary>
    /// Same pattern as the high-speed preset: the API changes first, then the view model copies the
    /// whole state back.
    /// </summary>
    [RelayCommand]
    private void ApplyRedlinePreset()
    {
        _debugApi.SetRedlinePreset();
        SyncFromApi();
    }

    /// <summary>
    /// Same pattern as the high-speed preset: the API changes first, then the view model copies the
    /// whole state back.
    /// </summary>
    [RelayCommand]
    private void ApplyIdlePreset()
    {
        _debugApi.SetIdlePreset();
        SyncFromApi();
    }

    /// <summary>
    /// Clears the API and re-reads it. Unlike StopAnimationAndIdle, it neither stops a running
    /// animator nor emits a frame.
    /// </summary>
    [RelayCommand]
    private void ClearTelemetry()
    {
        _debugApi.ClearTelemetry();
        SyncFromApi();
    }

    /// <summary>
    /// Calls the API without an explicit re-read. Any mirrored property the API changes reaches
    /// this view model only through the PropertyChanged handler.
    /// </summary>
    [RelayCommand]
    private void ResetElapsedTime()
    {
        _debugApi.ResetElapsedTime();
    }

    /// <summary>
    /// IsAnimating is set before the animator starts. With no animator the command returns early
    /// and the flag stays as it was.
    /// </summary>
    [RelayCommand]
    private void StartAccelerationAnimation()
    {
        if (_animator == null)
            return;

        IsAnimating = true;
        _animator.StartAccelerationAnimation();
    }

    /// <summary>
    /// Same guard and flag handling as the acceleration animation, starting the animator's lap
    /// simulation instead.
    /// </summary>
    [RelayCommand]
    private void StartLapSimulation()
    {
        if (_animator == null)
            return;

        IsAnimating = true;
        _animator.StartLapSimulation();
    }

    /// <summary>
    /// Shares its teardown with navigation away, so stopping also clears the API telemetry and
    /// marks it inactive.
    /// </summary>
    [RelayCommand]
    private void StopAnimation()
    {
        StopAnimationAndIdle();
    }

    /// <summary>
    /// Stops and clears while still subscribed, so API changes from ClearTelemetry can flow into
    /// the view model. Only then does it detach with the stored delegate, after which this instance
    /// no longer follows the API. Completes synchronously.
    /// </summary>
    public override Task OnNavigatedFromAsync()
    {
        StopAnimationAndIdle();
        _debugApi.PropertyChanged -= _apiPropertyChangedHandler;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the animator if there is one, clears the API telemetry and emits a frame, then marks
    /// telemetry inactive here. If IsTelemetryActive was true, its change hook runs SyncToApi,
    /// which writes every current property back to the API with IsNull set to true.
    /// </summary>
    private void StopAnimationAndIdle()
    {
        _animator?.StopAnimation();
        IsAnimating = false;

        _debugApi.ClearTelemetry();
        _debugApi.EmitCurrentFrame();
        IsTelemetryActive = false;
    }

    /// <summary>
    /// These hooks are the partial methods the toolkit calls after a property value changes. Each
    /// one pushes the full state to the API, and during SyncFromApi each returns at once because of
    /// the sync flag.
    /// </summary>
    partial void OnSpeedChanged(float value) => SyncToApi();

    partial void OnRpmChanged(float value) => SyncToApi();

    partial void OnGearChanged(int value) => SyncToApi();

    partial void OnThrottlePercentChanged(float value) => SyncToApi();

    partial void OnBrakePercentChanged(float value) => SyncToApi();

    partial void OnClutchPercentChanged(float value) => SyncToApi();

    /// <summary>
    /// Changing IsTelemetryActive, whether from the UI or from StopAnimationAndIdle, writes IsNull
    /// and every other property to the API in one pass.
    /// </summary>
    partial void OnIsTelemetryActiveChanged(bool value) => SyncToApi();

    partial void OnSimIdChanged(string value) => SyncToApi();

    partial void OnCarPathChanged(string value) => SyncToApi();

    partial void OnCarNameChanged(string value) => SyncToApi();

    partial void OnPositionChanged(int value) => SyncToApi();

    partial void OnTotalCarsChanged(int value) => SyncToApi();

    partial void OnCurrentLapChanged(int value) => SyncToApi();

    partial void OnTotalLapsChanged(int value) => SyncToApi();

    partial void OnSessionTimeRemainingChanged(float value) => SyncToApi();

    partial void OnDeltaToBestChanged(float value) => SyncToApi();

    partial void OnFuelLevelChanged(float value) => SyncToApi();

    partial void OnFuelPerLapChanged(float value) => SyncToApi();

    partial void OnFuelLapsRemainingChanged(float value) => SyncToApi();

    /// <summary>
    /// Brake bias changes go through the same full copy, where the percentage is divided by 100
    /// before reaching the API.
    /// </summary>
    partial void OnBrakeBiasChanged(float value) => SyncToApi();

    partial void OnTractionControlLevelChanged(int value) => SyncToApi();

    partial void OnTractionControlLevel2Changed(int value) => SyncToApi();

    partial void OnTractionControlLevel3Changed(int value) => SyncToApi();

    partial void OnAbsLevelChanged(int value) => SyncToApi();

    partial void OnEngineMapChanged(int value) => SyncToApi();

    partial void OnTrackTempChanged(float value) => SyncToApi();

    partial void OnAirTempChanged(float value) => SyncToApi();

    partial void OnWaterTempChanged(float value) => SyncToApi();

    partial void OnOilTempChanged(float value) => SyncToApi();

    partial void OnBestLapTimeSecondsChanged(float value) => SyncToApi();

    partial void OnLastLapTimeSecondsChanged(float value) => SyncToApi();

    partial void OnFlagYellowChanged(bool value) => SyncToApi();

    partial void OnFlagBlueChanged(bool value) => SyncToApi();

    partial void OnFlagWhiteChanged(bool value) => SyncToApi();

    partial void OnFlagBlackChanged(bool value) => SyncToApi();

    partial void OnFlagRedChanged(bool value) => SyncToApi();

    partial void OnFlagOrangeChanged(bool value) => SyncToApi();

    partial void OnFlagCheckeredChanged(bool value) => SyncToApi();

    partial void OnPitLimiterActiveChanged(bool value) => SyncToApi();

    partial void OnInPitLaneChanged(bool value) => SyncToApi();

    partial void OnInPitBoxChanged(bool value) => SyncToApi();

    partial void OnIsRepairingChanged(bool value) => SyncToApi();

    partial void OnRequiredRepairTimeRemainingChanged(float value) => SyncToApi();

    partial void OnOptionalRepairTimeRemainingChanged(float value) => SyncToApi();

    partial void OnIsBeingTowedChanged(bool value) => SyncToApi();

    partial void OnLowFuelWarningChanged(bool value) => SyncToApi();

    partial void OnGapAheadChanged(float value) => SyncToApi();

    partial void OnGapBehindChanged(float value) => SyncToApi();

    partial void OnIncidentCountChanged(int value) => SyncToApi();

    partial void OnCarLeftRightChanged(int value) => SyncToApi();

    partial void OnSpotterCarLeftChanged(bool value) => SyncToApi();

    partial void OnSpotterCarRightChanged(bool value) => SyncToApi();

    partial void OnSessionStateChanged(int value) => SyncToApi();

    partial void OnSessionLapsRemainingChanged(int value) => SyncToApi();

    partial void OnIsOnTrackChanged(bool value) => SyncToApi();

    partial void OnIsInGarageChanged(bool value) => SyncToApi();

    partial void OnIgnitionOnChanged(bool value) => SyncToApi();

    partial void OnManifoldPressureChanged(float value) => SyncToApi();

    partial void OnVoltageChanged(float value) => SyncToApi();

    partial void OnFuelToAddChanged(float value) => SyncToApi();

    partial void OnInPitWindowChanged(bool value) => SyncToApi();

    /// <summary>
    /// A new observable property reaches the API only if it also gets a hook like these plus
    /// matching lines in both SyncFromApi and SyncToApi. Without them, its value stays local to
    /// this view model.
    /// </summary>
    partial void OnPitStopsNeededChanged(int value) => SyncToApi();
}
