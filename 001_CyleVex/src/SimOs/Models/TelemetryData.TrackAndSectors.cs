using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace SimOs.Models
{
    public sealed partial class TelemetryData : ObservableObject
    {
        private bool sectorsAndStintsArmed = true;
        private int lastSeenLapsCompleted = -1;

        // NULL OBJECT SINGLETON
        private static readonly TelemetryData nullInstance = new()
        {
            IsNull = true
        };

        /// <summary>
        /// Shared instance: every PreviewData caller gets this one object, so setting any property
        /// on it changes what all of them see.
        /// </summary>
        private static readonly TelemetryData previewInstance = new()
        {
            IsNull = false
        };

        /// <summary>
        /// Derived from TireCompound text: "Wet" for wet/rain/inter compounds, "Dry" for everything else.
        /// Set in the OnTireCompoundChanged handler below.
        /// </summary>
        public string TireType { get; set; }

        /// <summary>True when the current compound is a wet-weather compound.</summary>
        public bool TireIsWet { get; set; }

        // ObservableObject properties:
        [ObservableProperty] private string tireCompound;
        [ObservableProperty] private float windDirection;
        [ObservableProperty] private float rainIntensity;
        [ObservableProperty] private float trackGripLevel;
        [ObservableProperty] private float cloudCover;
        [ObservableProperty] private float timeOfDay;
        [ObservableProperty] private bool isNightSession;

        // ===== TRACK STATE =====
        [ObservableProperty] private int trackState;

        [ObservableProperty] private float trackLengthKm;
        [ObservableProperty] private int sectorCount;
        [ObservableProperty] private int currentSector;

        // ===== SECTOR + STINT =====

        /// <summary>Live partial elapsed time for sector 1, or zero when unknown.</summary>
        [ObservableProperty] private TimeSpan sectorTime1;

        /// <summary>Live partial elapsed time for sector 2, or zero when unknown.</summary>
        [ObservableProperty] private TimeSpan sectorTime2;

        /// <summary>Live partial elapsed time for sector 3, or zero when unknown.</summary>
        [ObservableProperty] private TimeSpan sectorTime3;

        /// <summary>Best (completed-lap) sector-1 time this run, or zero if no lap has been run yet.</summary>
        [ObservableProperty] private TimeSpan bestSectorTime1;

        /// <summary>Best (completed-lap) sector-2 time this run, or zero if no lap has been run yet.</summary>
        [ObservableProperty] private TimeSpan bestSectorTime2;

        /// <summary>Best (completed-lap) sector-3 time this run, or zero if no lap has been run yet.</summary>
        [ObservableProperty] private TimeSpan bestSectorTime3;

        /// <summary>Dynamic array of configured sector elapsed times.</summary>
        [ObservableProperty] private TimeSpan[] sectorTimes;

        /// <summary>Dynamic array of best-lap sector durations.</summary>
        [ObservableProperty] private TimeSpan[] bestSectorTimes;

        /// <summary>Laps completed on the current driving stint.</summary>
        [ObservableProperty] private int stintLapCount;

        // ToString override — formatted for display:
        public override string ToString()
        {
            // A null instance prints only a marker, never its fields, so its default values are
            // not mistaken for live readings.
            if (!IsNull)
            {
                return $"TelemetryData: " +
                       $"SimId: {SimId}, " +
                       $"Car Name: {CarName}, " +
                       $"Car Name Short: {CarNameShort}, " +
                       $"Car Path: {CarPath}, " +
                       $"Speed: {Speed:0.##} ({SpeedUnitOfMeasurement}), " +
                       $"Gear: {Gear}, " +
                       $"RPM: {Rpm:0.##}, " +
                       $"Throttle: {ThrottlePercentage:0.##}%, " +
                       $"Brake: {BrakePercentage:0.##}%, " +
                       $"Clutch: {ClutchPercentage:0.##}%, " +
                       $"Steering: {SteeringAngle:0.##}°";
            }
            else
            {
                return "TelemetryData: NULL";
            }
        }

        // NULL OBJECT FACTORY METHOD
        public static TelemetryData NullData() => nullInstance;

        /// <summary>
        /// Returns the same shared object on every call; callers that need their own state must
        /// create a new instance.
        /// </summary>
        public static TelemetryData PreviewData() => previewInstance;

        /// <summary>
        /// Keeps TireIsWet in step with TireType. A null or blank compound leaves TireType null, so
        /// TireIsWet is false, the same as for any dry compound.
        /// </summary>
        partial void OnTireCompoundChanged(string value)
        {
            TireType = TireTypes.Classify(value);
            TireIsWet = TireType == TireTypes.Wet;
        }
    }
}
