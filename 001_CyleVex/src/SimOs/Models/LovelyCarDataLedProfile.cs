/*
 * Holds one car's LED shift-light profile, read from JSON with Newtonsoft, and turns its colour
 * and RPM tables into arrays. The two converters accept either keyed objects or positional arrays
 * and turn arrays into "redline" plus "led{i}color" or "led{i}rpm" keys, so the class itself only
 * reads keyed dictionaries. The colour properties go through a cache that is rebuilt on demand.
 * ExtractThresholds orders the gears and builds per-gear arrays; GetGearThresholds calls it when
 * those are absent and memoises each gear's result, a memo that ExtractThresholds clears.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimOs.Models.Data.Commands.Led;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SimOs.Models;

public sealed class LovelyCarDataLedProfile
{
    [JsonProperty("carName")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("carId")]
    public string CarId { get; set; } = string.Empty;

    [JsonProperty("carClass")]
    public string CarClass { get; set; } = string.Empty;

    [JsonProperty("ledNumber")]
    public int LedNumber { get; set; }

    [JsonProperty("redlineBlinkInterval")]
    public int RedlineBlinkInterval { get; set; }

    private Dictionary<string, string> _ledColor = new Dictionary<string, string>();
    
    [JsonProperty("ledColor")]
    [JsonConverter(typeof(LedColorConverter))]
    public Dictionary<string, string> LedColor 
    { 
        get => _ledColor;
        set 
        {
            _ledColor = value;
            // Clearing the cache makes the next Colors read rebuild from the newly assigned
            // dictionary.
            _colorCache = null;
        }
    }

    [JsonProperty("ledRpm")]
    [JsonConverter(typeof(LedRpmConverter))]
    public Dictionary<string, Dictionary<string, int>> LedRpm { get; set; } = new Dictionary<string, Dictionary<string, int>>();

    [JsonProperty("carSettings")]
    public Dictionary<string, CarSettingRange>? CarSettings { get; set; }

    [JsonIgnore]
    public RgbColor RedlineColor => Colors.Redline;

    [JsonIgnore]
    public bool HasRedlineFlash
    {
        get
        {
            // The flash counts as off only when the redline colour is exactly eight characters
            // with a 00 alpha byte. For example, "#00FF0000" gives false, while "FF0000",
            // "#80FF0000", a missing key or an unparsable alpha all give true.
            if (!LedColor.TryGetValue("redline", out var redlineValue) || string.IsNullOrWhiteSpace(redlineValue))
            {
                return true;
            }

            var clean = redlineValue.TrimStart('#');
            if (clean.Length != 8)
            {
                return true;
            }

            return !byte.TryParse(clean.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var alpha)
                  || alpha != 0;
        }
    }

    [JsonIgnore]
    public RgbColor[] StripColors => Colors.Strip;

    [JsonIgnore]
    public bool[] StripGaps => Colors.Gaps;

    private string[]? _gearKeyCache;
    private float[]? _gearMaxCache;
    private float[][]? _thresholdCache;
    private Dictionary<int, int[]>? _gearThresholdResultCache;
    private ColorCache? _colorCache;

    private ColorCache Colors
    {
        get
        {
            // Reading both fields into locals keeps the check and the rebuild on one snapshot. The
            // cache is reused only for the same dictionary instance with the same entry count and
            // the same LedNumber, so adding or removing entries in place also forces a rebuild.
            var cached = _colorCache;
            var source = _ledColor;
            if (cached is not null &&
                ReferenceEquals(cached.Source, source) &&
                cached.SourceCount == source.Count &&
                cached.LedNumber == LedNumber)
            {
                return cached;
            }

            cached = BuildColorCache(source, LedNumber);
            _colorCache = cached;
            return cached;
        }
    }

    private static ColorCache BuildColorCache(Dictionary<string, string> source, int ledNumber)
    {
        // A missing "redline" key falls back to pure red.
        var redline = source.TryGetValue("redline", out var redlineRaw)
            ? ParseColor(redlineRaw)
            : new RgbColor(255, 0, 0);

        var strip = new List<RgbColor>();
        var gaps = new List<bool>();
        // Only the keys led1color through led{LedNumber}color are read, and missing indexes are
        // skipped rather than padded. For example, with LedNumber 4 and only led1color and
        // led3color present, the strip has two entries. Gaps stays parallel to the strip.
        for (var i = 1; i <= ledNumber; i++)
        {
            if (!source.TryGetValue($"led{i}color", out var value))
            {
                continue;
            }

            strip.Add(ParseColor(value));
            gaps.Add(IsTransparent(value));
        }

        // With no LED colours, the strip becomes the single redline colour, but gaps stays empty,
        // so the two arrays differ in length in that case.
        var strips = strip.Count > 0 ? strip.ToArray() : new[] { redline };
        return new ColorCache(source, source.Count, ledNumber, redline, strips, gaps.ToArray());
    }

    public (float[] ledMax, float[][] threshold) ExtractThresholds()
    {
        // The per-gear memo indexes into the arrays about to be replaced, so it is dropped first.
        _gearThresholdResultCache = null;
        if (LedRpm.Count == 0)
        {
            _gearMaxCache = System.Array.Empty<float>();
            _thresholdCache = System.Array.Empty<float[]>();
            _gearKeyCache = System.Array.Empty<string>();
            return (_gearMaxCache, _thresholdCache);
        }

        // Reverse sorts first, neutral second and numeric gears by value; R and N match in any
        // case, and non-numeric keys go last. OrderBy is stable, so ties keep dictionary order.
        // For example, keys 2, n, 1, R give R, n, 1, 2.
        var orderedKeys = LedRpm.Keys
            .OrderBy(k => k.ToUpperInvariant() switch
            {
                "R" => -1,
                "N" => 0,
                _ => int.TryParse(k, out var n) ? n : int.MaxValue
            })
            .ToArray();

        var ledMax = new float[orderedKeys.Length];
        var threshold = new float[orderedKeys.Length][];

        for (var i = 0; i < orderedKeys.Length; i++)
        {
            var key = orderedKeys[i];
            var row = LedRpm[key];

            // A gear without a redline entry gets a maximum of 0.
            ledMax[i] = row.TryGetValue("redline", out var max) ? max : 0;

            var thresholds = new List<float>();
            // As with colours, absent led{j}rpm keys are skipped, so a row's threshold count can
            // be below LedNumber.
            for (var j = 1; j <= LedNumber; j++)
            {
                var ledKey = $"led{j}rpm";
                if (row.TryGetValue(ledKey, out var rpm))
                {
                    thresholds.Add(rpm);
                }
            }

            threshold[i] = thresholds.ToArray();
        }

        _gearMaxCache = ledMax;
        _thresholdCache = threshold;
        _gearKeyCache = orderedKeys;

        return (_gearMaxCache, _thresholdCache);
    }

    public int[] GetGearThresholds(int gear)
    {
        // A first call with no prior extraction fills the three caches.
        if (_gearMaxCache is null || _thresholdCache is null || _gearKeyCache is null)
        {
            _ = ExtractThresholds();
        }

        if (_gearKeyCache!.Length == 0)
        {
            return System.Array.Empty<int>();
        }

        _gearThresholdResultCache ??= new Dictionary<int, int[]>();

        if (_gearThresholdResultCache.TryGetValue(gear, out var cached))
        {
            return cached;
        }

        // -1 and 0 map to the R and N keys; other gears use their invariant-culture number.
        var targetKey = gear switch
        {
            -1 => "R",
            0 => "N",
            _ => gear.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        var index = System.Array.FindIndex(_gearKeyCache,
            k => string.Equals(k, targetKey, StringComparison.OrdinalIgnoreCase));

        // If the key is absent, the index is guessed as gear + 1, which fits a layout of R, N, 1,
        // 2 and so on, then clamped into range. With keys R, N, 1–6, gear 9 gives min(10, 7) = 7,
        // the "6" row; gear -5 gives -4, raised to 0.
        if (index < 0)
        {
            index = Math.Min(gear + 1, _gearKeyCache.Length - 1);
            index = Math.Max(0, index);
        }

        var thresholds = _thresholdCache![index];
        var max = _gearMaxCache![index];

        // The result's first slot is the gear's redline RPM, followed by the LED thresholds in LED
        // order.
        var result = new int[thresholds.Length + 1];
        result[0] = (int)max;
        for (var i = 0; i < thresholds.Length; i++)
        {
            result[i + 1] = (int)thresholds[i];
        }

        // Later calls for this gear return this same array instance.
        _gearThresholdResultCache[gear] = result;
        return result;
    }

    public CarSettingRange? GetCarSetting(string propertyName)
    {
        // Returns null both when no settings exist and when the name is not among them.
        if (CarSettings is null)
        {
            return null;
        }

        return CarSettings.TryGetValue(propertyName, out var setting) ? setting : null;
    }

    private static bool IsTransparent(string? value)
    {
        // Trims whitespace, then leading '#'. Only the eight-character AARRGGBB form with alpha 00
        // counts as a gap; six-character values never do.
        var clean = value?.Trim().TrimStart('#') ?? string.Empty;
        return clean.Length == 8 && clean.StartsWith("00", StringComparison.Ordinal);
    }

    /// <summary>
    /// Source and SourceCount hold the dictionary the cache was built from and its entry count,
    /// which Colors compares against.
    /// </summary>
    private sealed record ColorCache(
        Dictionary<string, string> Source,
        int SourceCount,
        int LedNumber,
        RgbColor Redline,
        RgbColor[] Strip,
        bool[] Gaps);

    private static RgbColor ParseColor(string value)
    {
        // Empty or whitespace values become black.
        if (string.IsNullOrWhiteSpace(value))
        {
            return new RgbColor(0, 0, 0);
        }

        var clean = value.AsSpan().TrimStart('#');
        // Six- and eight-character values are read as hex only when every character is a hex
        // digit; anything else goes to the named-colour path, which catches errors.
        if (clean.Length == 8 && IsHexDigits(clean))
        {
            // Ignore alpha and read RGB only from AARRGGBB.
            var red = byte.Parse(clean.Slice(2, 2), System.Globalization.NumberStyles.HexNumber);
            var green = byte.Parse(clean.Slice(4, 2), System.Globalization.NumberStyles.HexNumber);
            var blue = byte.Parse(clean.Slice(6, 2), System.Globalization.NumberStyles.HexNumber);
            return new RgbColor(red, green, blue);
        }

        if (clean.Length == 6 && IsHexDigits(clean))
        {
            var red = byte.Parse(clean.Slice(0, 2), System.Globalization.NumberStyles.HexNumber);
            var green = byte.Parse(clean.Slice(2, 2), System.Globalization.NumberStyles.HexNumber);
            var blue = byte.Parse(clean.Slice(4, 2), System.Globalization.NumberStyles.HexNumber);
            return new RgbColor(red, green, blue);
        }

        try
        {
            // Values that are neither six nor eight hex digits are tried as System.Drawing colour
            // names, such as "Red".
            var named = Color.FromName(value);
            if (named.IsKnownColor || named.IsNamedColor)
            {
                return new RgbColor(named.R, named.G, named.B);
            }
        }
        catch
        {
            // Not a named color; fall through to white default.
        }

        // Reached when the name lookup fails the known/named check or throws.
        return new RgbColor(255, 255, 255);
    }

    private static bool IsHexDigits(ReadOnlySpan<char> text)
    {
        // Uri.IsHexDigit accepts 0–9, a–f and A–F. An empty span returns true, but both callers
        // check the length first.
        foreach (var c in text)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Min/max bounds looked up by property name through GetCarSetting.
/// </summary>
public sealed class CarSettingRange
{
    [JsonProperty("min")]
    public int Min { get; set; }

    [JsonProperty("max")]
    public int Max { get; set; }
}

/// <summary>
/// Lets "ledColor" be either a keyed object or a positional array.
/// </summary>
internal sealed class LedColorConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string>? ReadJson(JsonReader reader, Type objectType, Dictionary<string, string>? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        if (token.Type == JTokenType.Object)
        {
            return token.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
        }

        // In the array form, index 0 is the redline colour and index i becomes led{i}color. For
        // example, ["#FF0000", "00FF00", "0000FF"] gives redline, led1color and led2color.
        if (token.Type == JTokenType.Array)
        {
            var values = token.ToObject<string[]>() ?? System.Array.Empty<string>();
            var result = new Dictionary<string, string>();
            if (values.Length > 0)
            {
                result["redline"] = values[0];
            }

            for (var i = 1; i < values.Length; i++)
            {
                result[$"led{i}color"] = values[i];
            }

            return result;
        }

        // Null, strings and other token types give an empty dictionary rather than null.
        return new Dictionary<string, string>();
    }

    public override void WriteJson(JsonWriter writer, Dictionary<string, string>? value, JsonSerializer serializer)
    {
        // The keyed form is always written, so array input comes back out as an object.
        serializer.Serialize(writer, value);
    }
}

internal sealed class LedRpmConverter : JsonConverter<Dictionary<string, Dictionary<string, int>>>
{
    public override Dictionary<string, Dictionary<string, int>>? ReadJson(JsonReader reader, Type objectType, Dictionary<string, Dictionary<string, int>>? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        if (token.Type == JTokenType.Object)
        {
            // A lone object is wrapped in an array so both shapes share one loop.
            token = new JArray(token);
        }

        if (token.Type == JTokenType.Array)
        {
            var result = new Dictionary<string, Dictionary<string, int>>();
            foreach (var item in token)
            {
                if (item.Type != JTokenType.Object)
                {
                    continue;
                }

                foreach (var prop in item.Children<JProperty>())
                {
                    // Each property name is a gear key, which ExtractThresholds orders later; a
                    // gear repeated across items keeps its last row.
                    var gear = prop.Name;
                    if (prop.Value.Type == JTokenType.Array)
                    {
                        // Array rows are positional, like colours. For example, "1": [7000, 5000,
                        // 5500] becomes redline 7000, led1rpm 5000 and led2rpm 5500.
                        var values = prop.Value.ToObject<int[]>() ?? System.Array.Empty<int>();
                        var row = new Dictionary<string, int>();
                        if (values.Length > 0)
                        {
                            row["redline"] = values[0];
                        }

                        for (var i = 1; i < values.Length; i++)
                        {
                            row[$"led{i}rpm"] = values[i];
                        }

                        result[gear] = row;
                    }
                    else if (prop.Value.Type == JTokenType.Object)
                    {
                        // Object rows are taken as keyed, without checking their key names.
                        var row = prop.Value.ToObject<Dictionary<string, int>>();
                        if (row is not null)
                        {
                            result[gear] = row;
                        }
                    }
                }
            }

            return result;
        }

        // Any other token type gives an empty table, which ExtractThresholds handles by returning
        // empty arrays.
        return new Dictionary<string, Dictionary<string, int>>();
    }

    public override void WriteJson(JsonWriter writer, Dictionary<string, Dictionary<string, int>>? value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value);
    }
}
