/*
 * Writes and reads SimHub .ledsprofile JSON. ToJson emits a fixed frame around the containers: no
 * car choices, full global brightness, a TestLedsGameData block of zero, null and false
 * placeholders, and then the profile name and id. Each container is written by WriteContainer.
 * Parse reads back only the containers, the name and the id, so everything else in the frame is
 * ignored. Equality compares the containers element by element. On SimHubLedContainer, the
 * HasIdleColor property decides whether an IdleColor property appears in the file at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.SimHub;

/// <summary>
/// A .ledsprofile, as SimHub's profile import accepts it.
/// </summary>
public sealed partial record SimHubLedProfile(
    string Name,
    Guid ProfileId,
    IReadOnlyList<SimHubLedContainer> Containers)
{
    public const string FileExtension = ".ledsprofile";
    /// <summary>
    /// Marker for a container with no idle colour: WriteContainer writes it when IdleColor is null,
    /// and Parse turns it back into null.
    /// </summary>
    internal const string Transparent = "Transparent";

    /// <summary>
    /// Indented output with CRLF line endings throughout.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        NewLine = "\r\n"
    };

    // Properties of TestLedsGameData written out as false, one per line.
    private static readonly string[] FalseTestFlags =
    {
        "IsInPitLane", "PitLimiterOn",
        "AbsEnabled", "AbsActive", "TCEnabled", "TCActive",
        "LowFuelAlert",
        "SpotterCarLeft", "SpotterCarRight",
        "BlackFlag", "YellowFlag", "WhiteFlag", "BlueFlag", "GreenFlag"
    };

    public string ToJson()
    {
        using var stream = new MemoryStream();
        // The writer is disposed in this inner block, which flushes its buffer before
        // stream.ToArray reads the bytes; reading inside the block could miss buffered output.
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();

            writer.WriteStartArray("CarChoices");
            writer.WriteEndArray();
            writer.WriteBoolean("UseStrictJSIsolation", false);
            writer.WriteNull("EmbeddedJavascript");

            // Raw literals keep the ".0" in the text, which WriteNumber on a whole double would
            // not write.
            WriteRaw(writer, "GlobalBrightness", "100.0");
            writer.WriteStartObject("GlobalBrightnessPreset");
            writer.WriteNumber("CurrentMode", 0);
            WriteRaw(writer, "Brightness", "100.0");
            writer.WriteStartObject("BrightnessSettings");
            writer.WriteEndObject();
            writer.WriteEndObject();

            writer.WriteStartArray("LedContainers");
            foreach (var container in Containers)
            {
                WriteContainer(writer, container);
            }
            writer.WriteEndArray();

            WriteTestLedsGameData(writer);

            writer.WriteBoolean("UseProfileBrightness", false);
            writer.WriteString("LastLoaded", "0001-01-01T00:00:00");
            writer.WriteString("Name", Name);
            // The "D" format gives the hyphenated 36-character form.
            writer.WriteString("ProfileId", ProfileId.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteNull("GameCode");
            writer.WriteNull("CarChoice");
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

/// <summary>
/// Writes a fixed placeholder telemetry object: null car fields, zero readings, maxima such as
/// 10000 RPM, neutral gear, and each name in FalseTestFlags as false.
/// </summary>
private static void WriteTestLedsGameData(Utf8JsonWriter writer)
{
    writer.WriteStartObject("TestLedsGameData");
    writer.WriteNull("CarModel");
    writer.WriteNull("CarId");

    writer.WriteStartObject("CarChoice");
    writer.WriteNull("CarId");
    writer.WriteNull("CarModel");
    writer.WriteNull("GameCode");
    writer.WriteBoolean("IsSet", false);
    writer.WriteEndObject();

    writer.WriteNumber("GearEx", 0);

    WriteRaw(writer, "FuelMax", "100.0");
    WriteRaw(writer, "RPMSMax", "10000.0");
    WriteRaw(writer, "TurboMax", "3.5");
    writer.WriteBoolean("TurnIndicatorLeftEnabled", false);
    writer.WriteBoolean("TurnIndicatorRightEnabled", false);
    WriteRaw(writer, "SessionBestDeltaEx", "0.0");
    WriteRaw(writer, "AllTimeBestDeltaEx", "0.0");
    writer.WriteBoolean("DRSEnabled", false);
    writer.WriteBoolean("DRSAvailable", false);
    WriteRaw(writer, "MaxRpm", "10000.0");
    writer.WriteBoolean("GameRunning", false);
    WriteRaw(writer, "Brake", "0.0");
    writer.WriteNull("GameName");
    WriteRaw(writer, "Fuel", "0.0");
    WriteRaw(writer, "RPMPercent", "0.0");
    writer.WriteBoolean("RPMRedlineReached", false);
    WriteRaw(writer, "SpeedKmh", "0.0");
    WriteRaw(writer, "SpeedMph", "0.0");
    WriteRaw(writer, "Turbo", "0.0");
    WriteRaw(writer, "TurboPercent", "0.0");
    writer.WriteString("Gear", "N");
    foreach (var name in FalseTestFlags)
    {
        writer.WriteBoolean(name, false);
    }
    writer.WriteString("CarStartedTime", "0001-01-01T00:00:00");
    WriteRaw(writer, "SessionBestDelta", "0.0");
    WriteRaw(writer, "AllTimeBestDelta", "0.0");
    writer.WriteEndObject();
}

    /// <summary>
    /// Parses a profile back.
    /// </summary>
    public static SimHubLedProfile Parse(string json)
    {
        // Only LedContainers, Name and ProfileId are read; a missing one of these throws
        // KeyNotFoundException from GetProperty.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        var containers = new List<SimHubLedContainer>();
        foreach (var entry in root.GetProperty("LedContainers").EnumerateArray())
        {
            // WriteContainer always writes 1 here; the message counts containers one-based.
            var count = entry.GetProperty("LedCount").GetInt32();
            if (count != 1)
            {
                throw new InvalidDataException($"Container {containers.Count + 1} spans more than one LED.");
            }

            // A container without StartPosition is placed at 1.
            var position = entry.TryGetProperty("StartPosition", out var start) ? start.GetInt32() : 1;
            var color = ParseColor(entry.GetProperty("Color").GetString());
            var idle = entry.TryGetProperty("IdleColor", out var idleElement)
                ? idleElement.GetString()
                : null;
            // Both a missing IdleColor and the Transparent marker become null, so a non-static
            // container with no idle colour survives a write and read unchanged.
            RgbColor? idleColor = idle is null or Transparent ? null : ParseColor(idle);
            // BlinkDelay is read only when BlinkEnabled is true; WriteContainer writes 0 with
            // BlinkEnabled false for no blink, and that comes back as null.
            int? blink = entry.GetProperty("BlinkEnabled").GetBoolean()
                ? entry.GetProperty("BlinkDelay").GetInt32()
                : null;

            var container = new SimHubLedContainer(
                entry.GetProperty("ContainerType").GetString() ?? string.Empty,
                position,
                color,
                entry.GetProperty("Description").GetString() ?? string.Empty,
                idleColor,
                blink);

            containers.Add(container);
        }

        // GetGuid throws FormatException if ProfileId is not a GUID string.
        return new SimHubLedProfile(
            root.GetProperty("Name").GetString() ?? string.Empty,
            root.GetProperty("ProfileId").GetGuid(),
            containers);
    }

    /// <summary>
    /// R, G, B separated by ", ".
    /// </summary>
    public static string FormatColor(RgbColor color) =>
        string.Create(CultureInfo.InvariantCulture, $"{color.R}, {color.G}, {color.B}");

    /// <summary>
    /// Replaces the record's generated comparison, which would compare the Containers lists by
    /// reference; here two profiles with equal containers in the same order are equal.
    /// </summary>
    public bool Equals(SimHubLedProfile? other) =>
        other is not null
        && Name == other.Name
        && ProfileId == other.ProfileId
        && Containers.SequenceEqual(other.Containers);

    /// <summary>
    /// Only the container count is hashed, which stays consistent with Equals because equal
    /// sequences have equal lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, ProfileId, Containers.Count);

    private static RgbColor ParseColor(string? value)
    {
        // Example: "255, 128, 0" splits and trims to three parts and parses to (255, 128, 0);
        // "256, 0, 0", "-1, 0, 0" and "1.5, 0, 0" fail, since NumberStyles.None allows digits only
        // and a byte holds 0 to 255; null becomes one empty part and throws.
        var parts = (value ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length != 3
            || !byte.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var r)
            || !byte.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var g)
            || !byte.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var b))
        {
            throw new InvalidDataException($"'{value}' is not an R, G, B color.");
        }

        return new(r, g, b);
    }

    /// <summary>
    /// Writes one single-LED container with the properties Parse reads back.
    /// </summary>
    private static void WriteContainer(Utf8JsonWriter writer, SimHubLedContainer container)
    {
        writer.WriteStartObject();
        writer.WriteString("ContainerType", container.ContainerType);
        writer.WriteString("Description", container.Description);
        writer.WriteNumber("StartPosition", container.Position);
        writer.WriteNumber("LedCount", 1);
        writer.WriteString("Color", FormatColor(container.Color));
        // Static colour containers omit IdleColor; every other type writes either a colour or
        // Transparent.
        if (container.HasIdleColor)
        {
            writer.WriteString("IdleColor", container.IdleColor is { } idle ? FormatColor(idle) : Transparent);
        }
        writer.WriteBoolean("BlinkEnabled", container.BlinkDelayMs.HasValue);
        writer.WriteNumber("BlinkDelay", container.BlinkDelayMs ?? 0);
        writer.WriteEndObject();
    }

    // Writes the number literal exactly as given, e.g. "100.0".
    private static void WriteRaw(Utf8JsonWriter writer, string name, string number)
    {
        writer.WritePropertyName(name);
        writer.WriteRawValue(number);
    }
}

/// <summary>
/// One SimHub LED container: its type, position, colour, description, and
/// optional idle colour and blink delay.
/// </summary>
public sealed record SimHubLedContainer : IEquatable<SimHubLedContainer>
{
    /// <summary>
    /// The only container type whose HasIdleColor is false, so no IdleColor property is written for
    /// it.
    /// </summary>
    public const string StaticColor = "StaticColor";

    public SimHubLedContainer(
        string ContainerType,
        int Position,
        RgbColor Color,
        string Description,
        RgbColor? IdleColor = null,
        int? BlinkDelayMs = null)
    {
        this.ContainerType = ContainerType;
        this.Position = Position;
        this.Color = Color;
        this.Description = Description;
        this.IdleColor = IdleColor;
        this.BlinkDelayMs = BlinkDelayMs;
    }

    public string ContainerType { get; init; }
    public int Position { get; init; }
    public RgbColor Color { get; init; }
    public string Description { get; init; }

    /// <summary>
    /// Null means no idle colour; for a type other than StaticColor it is written as Transparent.
    /// </summary>
    public RgbColor? IdleColor { get; init; }

    /// <summary>
    /// Null means no blinking; in the file it maps to BlinkEnabled false.
    /// </summary>
    public int? BlinkDelayMs { get; init; }

    /// <summary>True for every container type other than a static colour.</summary>
    public bool HasIdleColor => ContainerType != StaticColor;

    /// <summary>
    /// Returns the six values in constructor order, so a container can be deconstructed
    /// positionally.
    /// </summary>
    public void Deconstruct(
        out string ContainerType,
        out int Position,
        out RgbColor Color,
        out string Description,
        out RgbColor? IdleColor,
        out int? BlinkDelayMs)
    {
        ContainerType = this.ContainerType;
        Position = this.Position;
        Color = this.Color;
        Description = this.Description;
        IdleColor = this.IdleColor;
        BlinkDelayMs = this.BlinkDelayMs;
    }
}
