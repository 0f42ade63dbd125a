using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

using SimOs.Core.GameTelemetry.Feeds;

namespace SimOs.Core.Expo;

/// <summary>
/// Settings an operator drops beside the expo content in an <c>expo.json</c> file.
/// </summary>
public sealed record ExpoConfig
{
    /// <summary>
    /// The interval, in minutes, a wheel's clip rotation uses when the file names none.
    /// </summary>
    public const int DefaultRotationMinutes = 5;

    /// <summary>
    /// The folder, under the Expo folder, the rolling recorder's ring writes its sessions to.
    /// </summary>
    public const string DefaultRecordingsFolder = "recordings";

    /// <summary>
    /// Gets the project-relative paths of the content to rotate through.
    /// </summary>
    [JsonPropertyName("layouts")]
    public IReadOnlyList<string> Layouts { get; init; } = [];

    /// <summary>
    /// Gets the interval, in minutes, between consecutive layouts' timers per wheel.
    /// </summary>
    [JsonPropertyName("rotationMinutes")]
    public int RotationMinutes { get; init; } = DefaultRotationMinutes;

    /// <summary>
    /// Gets the interval, in minutes, between consecutive clips' timers per wheel.
    /// </summary>
    [JsonPropertyName("clipRotationMinutes")]
    public int ClipRotationMinutes { get; init; } = DefaultRotationMinutes;

    /// <summary>
    /// Gets the folder, under the Expo folder, that rolling recordings are written to.
    /// </summary>
    [JsonPropertyName("recordings")]
    public string Recordings { get; init; } = DefaultRecordingsFolder;

    /// <summary>
    /// Gets the LED chain's tick rate, in hertz, keyed by wheel model.
    /// </summary>
    [JsonPropertyName("ledRateHz")]
    public IReadOnlyDictionary<string, int> LedRateHz { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Gets the display's tick rate, in hertz, keyed by wheel model.
    /// </summary>
    /// <remarks>
    /// A model the file does not name gets 60.
    /// </remarks>
    [JsonPropertyName("displayRateHz")]
    public IReadOnlyDictionary<string, int> DisplayRateHz { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Resolves the file's rates for a wheel's model, at 60 Hz where it names none.
    /// </summary>
    public TelemetryFeedRates RatesFor(string? wheelModel)
    {
        // Both rates go through Normalize, so out-of-range values from the file are not used as
        // they stand.
        return new TelemetryFeedRates
        {
            LedRateHz = TelemetryFeedRates.Normalize(Lookup(LedRateHz, wheelModel)),
            DisplayRateHz = TelemetryFeedRates.Normalize(Lookup(DisplayRateHz, wheelModel)),
        };
    }

    private static int Lookup(IReadOnlyDictionary<string, int> rates, string? wheelModel)
    {
        // With no model to match, both rates fall back to 60 Hz, the same as an unnamed model.
        if (string.IsNullOrWhiteSpace(wheelModel))
        {
            return 60;
        }

        // A linear scan allows model keys to match without regard to case whatever comparer the
        // deserialized dictionary uses; if two keys differ only by case, the first one enumerated
        // wins.
        foreach (var (model, hz) in rates)
        {
            if (string.Equals(model, wheelModel, StringComparison.OrdinalIgnoreCase))
            {
                return hz;
            }
        }

        return 60;
    }
}
