/*
 * Holds one snapshot of race telemetry as observable properties on a single sealed object, so
 * bound views get a PropertyChanged notification as each value is written. The CommunityToolkit
 * source generator supplies the bodies of the partial properties, so each member here is only a
 * declaration, and some also set a starting value. Competitors is the one member that MessagePack
 * is told to skip.
 */
#nullable enable
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MessagePack;

namespace SimOs.Models;

/// <summary>
/// Canonical telemetry data container using CommunityToolkit.Mvvm.
/// </summary>
public sealed partial class TelemetryData : ObservableObject
{
    /// <summary>
    /// The generated setter compares the new value with the current one and raises notifications
    /// only when they differ, so writing the same reading every tick triggers nothing.
    /// </summary>
    [ObservableProperty]
    public partial bool EngineRunning { get; set; }
    [ObservableProperty]
    public partial bool StarterEngaged { get; set; }
    [ObservableProperty]
    public partial float SessionTimeRemaining { get; set; }
    [ObservableProperty]
    public partial float SessionDuration { get; set; }
    [ObservableProperty]
    public partial bool IsTimedRace { get; set; }
    [ObservableProperty]
    public partial string SessionType { get; set; } = "unknown";
    [ObservableProperty]
    public partial float TrackTemp { get; set; }
    [ObservableProperty]
    public partial float AirTemp { get; set; }
    /// <summary>
    /// Car IDs start at -1 instead of 0, so an unset leader or player can be told apart from a car
    /// numbered 0.
    /// </summary>
    [ObservableProperty]
    public partial int LeaderCarId { get; set; } = -1;
    [ObservableProperty]
    public partial int LeaderCurrentLap { get; set; }
    [ObservableProperty]
    public partial float LeaderLapDistancePercent { get; set; }
    /// <summary>
    /// Lap times start at TimeSpan.MaxValue, so any real lap time compares as smaller than the
    /// starting value.
    /// </summary>
    [ObservableProperty]
    public partial TimeSpan LeaderBestLapTime { get; set; } = TimeSpan.MaxValue;
    [ObservableProperty]
    public partial TimeSpan LeaderLastLapTime { get; set; } = TimeSpan.MaxValue;
    [ObservableProperty]
    public partial float GapToLeader { get; set; }
    [ObservableProperty]
    public partial int PlayerCarId { get; set; } = -1;

    /// <summary>
    /// IgnoreMember leaves the competitor set out when this object is serialized with MessagePack,
    /// but it still raises change notifications like the other properties.
    /// </summary>
    [IgnoreMember]
    [ObservableProperty]
    public partial CompetitorSet Competitors { get; set; }

    [ObservableProperty]
    public partial bool CompetitorsUnavailable { get; set; }
    [ObservableProperty]
    public partial float FuelToFinish { get; set; }
    [ObservableProperty]
    public partial float FuelDelta { get; set; }
    [ObservableProperty]
    public partial float ExtraLapProbability { get; set; }
    [ObservableProperty]
    public partial bool ExtraLapLikely { get; set; }
    [ObservableProperty]
    public partial int EstimatedLapsRemaining { get; set; }
    [ObservableProperty]
    public partial float FuelToAdd { get; set; }
    [ObservableProperty]
    public partial FuelToAddAvailability FuelToAddAvailability { get; set; }
    [ObservableProperty]
    public partial bool InPitWindow { get; set; }
    [ObservableProperty]
    public partial int PitStopsNeeded { get; set; }
    [ObservableProperty]
    public partial bool IsCleanLap { get; set; }
    [ObservableProperty]
    public partial bool IsBeingTowed { get; set; }
    [ObservableProperty]
    public partial float OptionalRepairTimeRemaining { get; set; }
    [ObservableProperty]
    public partial float RequiredRepairTimeRemaining { get; set; }
    [ObservableProperty]
    public partial float OptionalRepairTimeTotal { get; set; }
    [ObservableProperty]
    public partial float RequiredRepairTimeTotal { get; set; }
    [ObservableProperty]
    public partial bool IsRepairing { get; set; }
    [ObservableProperty]
    public partial float Humidity { get; set; }
    [ObservableProperty]
    public partial float WindSpeed { get; set; }
}
