/*
 * Holds a driver's session telemetry as bindable state: the CommunityToolkit.Mvvm source generator
 * implements each partial property, storing the value and raising PropertyChanging and
 * PropertyChanged when a set changes it. Each property is independent, so readers see no combined
 * snapshot and may observe a mix of old and new values between writes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Models;

public sealed partial class TelemetryData : ObservableObject
{
    /// <summary>
    /// Generated setters compare old and new with EqualityComparer&lt;T&gt;.Default and return
    /// early on a match, so writing RollAngle = 1.5f twice fires only one PropertyChanged.
    /// </summary>
    [ObservableProperty]
    public partial float RollAngle { get; set; }

    [ObservableProperty]
    public partial float PitchAngle { get; set; }

    [ObservableProperty]
    public partial float CollisionForce { get; set; }

    [ObservableProperty]
    public partial bool IsWheelLocked { get; set; }

    [ObservableProperty]
    public partial bool IsWheelSpinning { get; set; }

    [ObservableProperty]
    public partial bool IsNull { get; set; }

    [ObservableProperty]
    public partial bool IsPaused { get; set; }

    [ObservableProperty]
    public partial TelemetryDrivingState DrivingState { get; set; }

    /// <summary>
    /// TimeSpan values compare by ticks, so resetting to TimeSpan.Zero when already zero stays
    /// silent.
    /// </summary>
    [ObservableProperty]
    public partial TimeSpan SessionTime { get; set; }

    [ObservableProperty]
    public partial TimeSpan SessionTimeDelta { get; set; }

    [ObservableProperty]
    public partial TimeSpan ElapsedTime { get; set; }

    [ObservableProperty]
    public partial TimeSpan ElapsedTimeDelta { get; set; }

    /// <summary>
    /// Strings compare by value, so assigning an equal but distinct string instance raises no
    /// change, and null replacing null is likewise silent.
    /// </summary>
    [ObservableProperty]
    public partial string? SimId { get; set; }

    [ObservableProperty]
    public partial string? CarName { get; set; }

    [ObservableProperty]
    public partial string? CarNameShort { get; set; }

    [ObservableProperty]
    public partial string? CarPath { get; set; }

    [ObservableProperty]
    public partial string? TrackId { get; set; }

    [ObservableProperty]
    public partial string? SimBuild { get; set; }

    [ObservableProperty]
    public partial string? BopSpec { get; set; }

    [ObservableProperty]
    public partial int Position { get; set; }

    [ObservableProperty]
    public partial int TotalCars { get; set; }

    [ObservableProperty]
    public partial int ClassPosition { get; set; }

    [ObservableProperty]
    public partial int TotalCarsInClass { get; set; }

    [ObservableProperty]
    public partial int CurrentLap { get; set; }

    [ObservableProperty]
    public partial int TotalLaps { get; set; }

    /// <summary>
    /// Under the default float comparer NaN equals NaN, so repeated NaN writes raise no second
    /// notification.
    /// </summary>
    [ObservableProperty]
    public partial float LapDistancePercent { get; set; }

    [ObservableProperty]
    public partial TimeSpan CurrentLapTime { get; set; }

    [ObservableProperty]
    public partial TimeSpan LastLapTime { get; set; }

    [ObservableProperty]
    public partial TimeSpan BestLapTime { get; set; }

    [ObservableProperty]
    public partial TimeSpan DeltaToBest { get; set; }

    [ObservableProperty]
    public partial TimeSpan GapAhead { get; set; }

    [ObservableProperty]
    public partial TimeSpan GapBehind { get; set; }

    [ObservableProperty]
    public partial string? AheadDriverName { get; set; }

    [ObservableProperty]
    public partial string? BehindDriverName { get; set; }

    [ObservableProperty]
    public partial TimeSpan EstimatedLapTime { get; set; }

    [ObservableProperty]
    public partial float FuelLevel { get; set; }

    [ObservableProperty]
    public partial float FuelCapacity { get; set; }

    [ObservableProperty]
    public partial float FuelPerLap { get; set; }

    [ObservableProperty]
    public partial float FuelLapsRemaining { get; set; }

    [ObservableProperty]
    public partial float FuelUsedLastLap { get; set; }

    /// <summary>
    /// The generator also declares partial OnFuelMultChanging and OnFuelMultChanged hooks, as it
    /// does for every property here, which run only when the value actually differs.
    /// </summary>
    [ObservableProperty]
    public partial int FuelMult { get; set; }
}
