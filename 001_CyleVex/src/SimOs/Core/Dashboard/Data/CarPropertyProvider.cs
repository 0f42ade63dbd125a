using System;
using System.Collections.Generic;

using SimOs.Models;

namespace SimOs.Core.Dashboard.Data
{
    /// <summary>
    /// Publishes shift and redline thresholds for the car the player is currently driving. LED
    /// shields, RPM arc bands and bargraph redline bands bind against these instead of hardcoded
    /// RPM numbers. Profile resolution is keyed on the sim and car ids of incoming telemetry and
    /// cached until either changes, so the lookup runs once per car.
    /// </summary>
    public sealed class CarPropertyProvider : IPropertyProvider
    {
        private readonly ICarProfileResolver _loader;
        private readonly int _shiftRpmSlot;
        private readonly int _redlineRpmSlot;
        private readonly int _hasProfileSlot;
        private readonly int _nameSlot;
        private readonly int _classSlot;

        /// <summary>
        /// Only the latest telemetry is kept; Update always reads whichever snapshot was set last.
        /// </summary>
        private TelemetryData? _telemetry;
        private LovelyCarDataLedProfile? _profile;
        private string? _resolvedSimId;
        private string? _resolvedCarId;
        private double _topRedlineRpm;
        /// <summary>
        /// Tracks whether a lookup has run, so a cached null profile is not looked up again, and a
        /// first car with null ids still resolves once.
        /// </summary>
        private bool _resolved;

        private CarPropertyProvider(PropertyRegistry registry, ICarProfileResolver loader)
        {
            _loader = loader;
            _shiftRpmSlot = registry.GetSlot("Car.ShiftRpm");
            _redlineRpmSlot = registry.GetSlot("Car.RedlineRpm");
            _hasProfileSlot = registry.GetSlot("Car.HasProfile");
            _nameSlot = registry.GetSlot("Car.Name");
            _classSlot = registry.GetSlot("Car.Class");
        }

        public void SetTelemetry(TelemetryData telemetry)
        {
            _telemetry = telemetry;
        }

        public void Update(PropertyBag bag)
        {
            ArgumentNullException.ThrowIfNull(bag);

            // Before any telemetry arrives, only HasProfile is written; the RPM and string slots
            // keep whatever the bag already held.
            if (_telemetry is not { } telemetry)
            {
                if (_hasProfileSlot >= 0)
                    bag.SetNumeric(_hasProfileSlot, 0);
                return;
            }

            var profile = ResolveProfile(telemetry);

            // The sim-reported MaxRpm is the fallback when no profile exists; a non-finite or
            // non-positive value reads as zero.
            var bargraphRedline = float.IsFinite(telemetry.MaxRpm) && telemetry.MaxRpm > 0f ? (double)telemetry.MaxRpm : 0d;
            // Without a profile, the shift and redline values both equal the reported maximum; for
            // example MaxRpm 8000 publishes 8000 for each.
            var shiftRpm = bargraphRedline;
            var arcRedline = bargraphRedline;
            if (profile is not null)
            {
                var gearShifts = profile.GetGearThresholds(telemetry.Gear);
                // Only the first threshold of the gear is used; an empty list or a zero or
                // negative first entry keeps the fallback.
                if (gearShifts.Length > 0 && gearShifts[0] > 0)
                    shiftRpm = gearShifts[0];
                // The highest shift point across all gears replaces the reported maximum.
                if (_topRedlineRpm > 0) arcRedline = _topRedlineRpm;
            }

            // Each slot is written only when the registry resolved its name; an unregistered
            // property is skipped, not an error.
            if (_shiftRpmSlot >= 0)
                bag.SetNumeric(_shiftRpmSlot, shiftRpm);
            if (_redlineRpmSlot >= 0)
                bag.SetNumeric(_redlineRpmSlot, arcRedline);
            if (_hasProfileSlot >= 0)
                bag.SetNumeric(_hasProfileSlot, profile is not null ? 1 : 0);
            // Without a profile the name and class are cleared to null rather than left at the
            // previous car's values.
            if (_nameSlot >= 0)
                bag.SetString(_nameSlot, profile?.Name);
            if (_classSlot >= 0)
                bag.SetString(_classSlot, profile?.CarClass);
        }

        /// <summary>Property descriptions for the binding picker.</summary>
        public static IReadOnlyList<PropertyMetadata> GetPropertyDefinitions() =>
        [
            new PropertyMetadata
            {
                // These names must match the strings resolved in the constructor, or the property
                // shows in the picker but never updates.
                Name = "Car.ShiftRpm",
                Label = "Shift RPM",
                ShortLabel = "SHIFT",
                FormatString = "0",
                Category = "Car",
                Description = "Shift point for the current gear, falling back to the reported maximum RPM."
            },
            new PropertyMetadata
            {
                Name = "Car.RedlineRpm",
                Label = "Redline RPM",
                ShortLabel = "REDLN",
                FormatString = "0",
                Category = "Car",
                Description = "Highest shift point across all gears, falling back to the reported maximum RPM."
            },
            new PropertyMetadata { Name = "Car.HasProfile", Label = "Car Data Loaded", ShortLabel = "CARDT", Category = "Car" },
            new PropertyMetadata { Name = "Car.Name", Label = "Car Name", ShortLabel = "CAR", Category = "Car", IsNumeric = false },
            new PropertyMetadata { Name = "Car.Class", Label = "Car Class", ShortLabel = "CLASS", Category = "Car", IsNumeric = false }
        ];

        /// <summary>
        /// Creates a provider that resolves car data through the resolver supplied by the host,
        /// or through <see cref="NoCarProfiles"/> when none is given.
        /// </summary>
        public static CarPropertyProvider Create(
            PropertyRegistry registry,
            ICarProfileResolver? resolver = null)
        {
            ArgumentNullException.ThrowIfNull(registry);
            // The resolver is never null after this, so ResolveProfile calls it without a check.
            return new CarPropertyProvider(registry, resolver ?? NoCarProfiles.Instance);
        }

        private LovelyCarDataLedProfile? ResolveProfile(TelemetryData telemetry)
        {
            var simId = telemetry.SimId;
            var carPath = telemetry.CarPath;
            // Ids compare case-insensitively, so a change in casing alone does not trigger a new
            // lookup.
            if (_resolved
                && string.Equals(_resolvedSimId, simId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_resolvedCarId, carPath, StringComparison.OrdinalIgnoreCase))
            {
                return _profile;
            }

            // The cache keys are stored before the lookup, so if the resolver throws, the next
            // call still sees these keys as resolved.
            _resolvedSimId = simId;
            _resolvedCarId = carPath;
            _resolved = true;
            // CarNameShort is passed as the fallback id but is not part of the cache key; a change
            // in it alone does not re-resolve.
            _profile = _loader.ResolveProfile(simId, carPath, telemetry.CarNameShort);

            // Computed once per car here so Update does not scan every gear on each publish.
            _topRedlineRpm = _profile is null ? 0 : HighestGearRedline(_profile);
            return _profile;
        }

        /// <summary>
        /// Starts at 0, so a profile whose thresholds are all zero or negative returns 0 and Update
        /// keeps the reported maximum.
        /// </summary>
        private static double HighestGearRedline(LovelyCarDataLedProfile profile)
        {
            var (shiftsByGear, _) = profile.ExtractThresholds();
            double topRedline = 0;
            foreach (var redline in shiftsByGear)
            {
                if (redline > topRedline) topRedline = redline;
            }

            return topRedline;
        }
    }

    /// <summary>Resolver for builds with no car reference data: no profile, bargraph fallbacks.</summary>
    public sealed class NoCarProfiles : ICarProfileResolver
    {
        public static NoCarProfiles Instance { get; } = new();
        /// <summary>
        /// Always null, so Car.HasProfile stays 0 and both RPM values follow the sim-reported
        /// maximum.
        /// </summary>
        public LovelyCarDataLedProfile? ResolveProfile(string? simId, string? carId, string? fallbackCarId) => null;
    }
}
