using System.Text.Json;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Core.IO;

namespace SimOs.Core.Expo;

/// <summary>
/// Writes a pack's <c>expo.json</c>. The one place that format is produced.
///
/// Writes only what differs from <see cref="ExpoConfig"/>'s own defaults —
/// never a null and never an empty list.
/// </summary>
public static class ExpoConfigWriter
{
    private const string FileName = "expo.json";

    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

    /// <summary>Where <paramref name="folder"/>'s definition lives.</summary>
    public static string PathIn(string folder) => Path.Combine(folder, FileName);

    /// <summary>
    /// The JSON text of <paramref name="config"/> — exposed so a test can pin
    /// the format <see cref="Write"/> puts down.
    /// </summary>
    public static string Serialize(ExpoConfig config) =>
        JsonSerializer.Serialize(BuildMap(config), Options);

    /// <summary>
    /// How many keys the written document carries — asked of the same place
    /// the text comes from, so the count agrees with <see cref="Serialize"/>.
    /// </summary>
    public static int CountNonDefaultKeys(ExpoConfig config) => BuildMap(config).Count;

    /// <summary>
    /// Puts <paramref name="config"/> down in <paramref name="folder"/> as that
    /// folder's <c>expo.json</c>, replacing one that is already there.
    /// 
    /// Atomic, so a crash mid-write never leaves a half-written definition.
    /// </summary>
    public static void Write(string folder, ExpoConfig config) =>
        SafeFile.WriteAllTextAtomic(PathIn(folder), Serialize(config));

    private static Dictionary<string, object> BuildMap(ExpoConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Ordinal keys: the writer controls every key name, so no case folding is needed.
        Dictionary<string, object> map = new(StringComparer.Ordinal);

        // An empty list means the whole library, so it is left unwritten.
        if (config.Layouts.Count > 0)
            map["layouts"] = config.Layouts;

        // 5 is treated as the default rotation; a reader's defaults must agree or an omitted key
        // changes meaning.
        if (config.RotationMinutes != 5)
            map["rotationMinutes"] = config.RotationMinutes;

        // Zero is the unwritten default for clip rotation.
        if (config.ClipRotationMinutes != 0)
            map["clipRotationMinutes"] = config.ClipRotationMinutes;

        // Blank or "recordings" in any casing both count as the default folder, so neither is
        // written; "Recordings" is dropped too.
        if (!string.IsNullOrWhiteSpace(config.Recordings)
            && !string.Equals(config.Recordings, "recordings", StringComparison.OrdinalIgnoreCase))
        {
            map["recordings"] = config.Recordings;
        }

        // Filtered before the count check so a map holding only 60 Hz or blank-key entries writes
        // nothing.
        Dictionary<string, int> ledRates = NonDefaultRates(config.LedRateHz);

        if (ledRates.Count > 0)
            map["ledRateHz"] = ledRates;

        Dictionary<string, int> displayRates = NonDefaultRates(config.DisplayRateHz);

        if (displayRates.Count > 0)
            map["displayRateHz"] = displayRates;

        return map;
    }

    /// <summary>
    /// The non-default subset of one of the per-feed rate maps, with every rate
    /// clamped by <see cref="TelemetryFeedRates.Normalize"/>.
    /// 
    /// Only rates that differ from the default of 60 Hz after clamping are
    /// written; blank keys are skipped.
    /// </summary>
    private static Dictionary<string, int> NonDefaultRates(IReadOnlyDictionary<string, int> rates)
    {
        // Case-insensitive, so two keys differing only in case collapse and the later one's rate
        // wins.
        Dictionary<string, int> nonDefault = new(StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, int> kvp in rates)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
                continue;

            // Clamped first, so an out-of-range value that clamps to 60 is treated as default and
            // omitted.
            int normalized = TelemetryFeedRates.Normalize(kvp.Value);

            if (normalized != 60)
                nonDefault[kvp.Key] = normalized;
        }

        return nonDefault;
    }
}
