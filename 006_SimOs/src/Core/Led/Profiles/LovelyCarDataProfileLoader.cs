/*
 * Loads per-car LED profile JSON from data/<sim folder>/<cleaned car name>.json under a root
 * folder and deserializes it with Newtonsoft.Json. Results are cached per lowercased "sim:car"
 * key, and misses and failures are cached as null. ResolveProfile lowercases both ids, tries the
 * car id, then an optional fallback id. ClearCache empties the cache so later lookups read the
 * files again. The lazily built Shared instance has no logger and the default root. Its cache is
 * separate from any instance created through the service registration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using SimOs;
using SimOs.Core;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Logging;
using SimOs.Models;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core.Led.Profiles
{
    [ServiceRegistration(Lifetime.Singleton)]
    public class LovelyCarDataProfileLoader : ICarProfileResolver
    {
        private static readonly Lazy<LovelyCarDataProfileLoader> SharedInstance = new(() => new());
        public static LovelyCarDataProfileLoader Shared => SharedInstance.Value;

        /// <summary>
        /// Null results are stored too, so a file added later is not seen until ClearCache.
        /// GetOrAdd may run the factory more than once under concurrent calls, but only one result
        /// is kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, LovelyCarDataLedProfile> _cache = new();
        private readonly ILoggerAdapter<LovelyCarDataProfileLoader>? _logger;
        private readonly string _repoRoot;

        public LovelyCarDataProfileLoader(ILoggerAdapter<LovelyCarDataProfileLoader>? logger = null, string? repoRoot = null)
        {
            _logger = logger;
            // With no root given, the folder sits under the user's documents folder.
            _repoRoot = string.IsNullOrWhiteSpace(repoRoot)
                ? Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Components", "lovely-car-data")
                : repoRoot;
        }

        public virtual LovelyCarDataLedProfile? LoadProfile(string simId, string carId)
        {
            if (string.IsNullOrWhiteSpace(simId) || string.IsNullOrWhiteSpace(carId))
            {
                return null;
            }

            // For example, ("ACC", "Ferrari_296") is cached under "acc:ferrari_296".
            var cacheKey = $"{simId.ToLowerInvariant()}:{carId.ToLowerInvariant()}";
            return _cache.GetOrAdd(cacheKey, _ => LoadProfileFromDisk(simId, carId));
        }

        public LovelyCarDataLedProfile? ResolveProfile(string simId, string carId, string? fallbackCarId)
        {
            if (string.IsNullOrEmpty(simId) || string.IsNullOrEmpty(carId))
            {
                return null;
            }

            var normalizedSimId = simId.ToLowerInvariant();
            var profile = LoadProfile(normalizedSimId, carId.ToLowerInvariant());
            // The fallback is tried only when the first lookup returns null and the fallback
            // differs from carId ignoring case.
            if (profile is null && !string.IsNullOrEmpty(fallbackCarId) && !string.Equals(fallbackCarId, carId, StringComparison.OrdinalIgnoreCase))
            {
                profile = LoadProfile(normalizedSimId, fallbackCarId.ToLowerInvariant());
            }

            return profile;
        }

        public void ClearCache()
        {
            _cache.Clear();
        }

        public string GetProfilePath(string simId, string carId)
        {
            // For example, ("acc", "Ferrari 296 GT3") maps to
            // <root>/data/assettocorsacompetizione/ferrari-296-gt3.json. Ids that clean to the
            // same slug share one file but have separate cache keys.
            var cleanedName = LovelyCarDataNameCleaner.CleanName(carId);
            return Path.Combine(_repoRoot, "data", ResolveSimFolder(simId), cleanedName + ".json");
        }

        public bool ProfileExists(string simId, string carId)
        {
            return File.Exists(GetProfilePath(simId, carId));
        }

        private LovelyCarDataLedProfile? LoadProfileFromDisk(string simId, string carId)
        {
            string filePath = GetProfilePath(simId, carId);

            if (!File.Exists(filePath))
            {
                _logger?.LogDebug("Car LED profile not found: {FilePath}", filePath);
                return null;
            }

            try
            {
                string json = File.ReadAllText(filePath);
                // The result is null when the JSON text is the literal null.
                var profile = JsonConvert.DeserializeObject<LovelyCarDataLedProfile>(json);
                if (profile is not null)
                {
                    _logger?.LogDebug("Loaded car LED profile: {CarName} ({CarId}) with {LedCount} LEDs",
                        profile.Name, profile.CarId, profile.LedNumber);
                }
                return profile;
            }
            catch (JsonException ex)
            {
                _logger?.LogWarning("Failed to parse car LED profile {FilePath}: {Error}", filePath, ex.Message);
                return null;
            }
            catch (IOException ex)
            {
                _logger?.LogWarning("Failed to read car LED profile {FilePath}: {Error}", filePath, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Lookup ignores case. A sim id that is not in the map is lowercased and used directly as
        /// the folder name.
        /// </summary>
        private static FrozenDictionary<string, string> SimFolderMap { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["acc"] = "assettocorsacompetizione",
            ["ac1"] = "assettocorsa",
            ["acevo"] = "assettocorsaevo",
            ["ams2"] = "automobilista2"
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

        private static string ResolveSimFolder(string simId)
        {
            return SimFolderMap.TryGetValue(simId, out var folder) ? folder : simId.ToLowerInvariant();
        }
    }
}
