/*
 * Turns per-wheel device descriptors and colorway palettes into SimHub LED profile files, plus a
 * JSON manifest, a plain-text readme and a zip of the result. Generate loads the built-in palettes
 * and the embedded LED maps, wipes and recreates the output folder, then for each descriptor finds
 * its LED map by file name and calls Build for each section the descriptor defines, Buttons before
 * Extra. Build maps physical LED indices to logical slots through PhysicalSlots. Button profiles
 * average each button's cells from a gradient painted by PaintColorway, while the Extra profile
 * ties three warning LEDs to telemetry containers. Every profile id comes from ProfileId, so
 * reruns reproduce the same ids.
 */
namespace SimOs.Core.Led.SimHub;

using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Serialization;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Visualizer.Services;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;
using SimOs.Values;

/// <summary>
/// Builds every SimHub button LED profile: one file per wheel, per colorway, with the gradient painted
/// across that wheel's buttons, plus one Extra profile per wheel that lights the warning symbols (pit
/// limiter triangle, ABS and TC, low fuel) from telemetry.
/// </summary>
public static class SimHubLedProfileGenerator
{
    /// <summary>
    /// Descriptor files must end with this; cutting it from the file name gives the LED map key.
    /// </summary>
    public const string DescriptorSuffix = ".device.json";
    public const string ManifestFileName = "manifest.json";
    public const string ReadmeFileName = "README.txt";

    /// <summary>The recorded name of a device's Extra profile.</summary>
    private const string AlertsName = "Alerts";

    /// <summary>What the pending container shows between flashes, in milliseconds.</summary>
    private const int PitLimiterBlinkDelayMs = 200;

    /// <summary>
    /// Blink interval for the low fuel container, twice the pit limiter's; both reach the container
    /// as BlinkDelayMs.
    /// </summary>
    private const int LowFuelBlinkDelayMs = 400;

    /// <summary>
    /// Fixed warning colours: yellow serves both the pit limiter and ABS, magenta traction control,
    /// red low fuel.
    /// </summary>
    private static readonly RgbColor Yellow = new((byte)255, (byte)255, (byte)0);

    private static readonly RgbColor Magenta = new((byte)255, (byte)0, (byte)255);

    private static readonly RgbColor Red = new((byte)255, (byte)0, (byte)0);

    /// <summary>
    /// Indented with LF line ends so the manifest text is the same whichever platform runs the
    /// tool.
    /// </summary>
    private static readonly JsonWriterOptions ManifestOptions = new() { Indented = true, NewLine = "\n" };

    /// <summary>
    /// Sections are visited in this order, so each wheel's Buttons profiles precede its Extra
    /// profile in the manifest, readme and zip.
    /// </summary>
    private static readonly SimHubLedSection[] SectionOrder = [SimHubLedSection.Buttons, SimHubLedSection.Extra];

    /// <summary>Which of the three warning containers drives each warning LED, lowest LED first.</summary>
    public static readonly IReadOnlyList<WarningIcon> WarningIconOrder = [WarningIcon.Triangle, WarningIcon.Car, WarningIcon.Fuel];

    /// <summary>
    /// The profiles to write for one section of one wheel. Buttons: one per colorway, ordered by name so
    /// the gradient of a colorway is the same in every file that shows that colorway. Extra: the single
    /// warning profile, which takes no colorway.
    /// </summary>
    public static IReadOnlyList<SimHubLedProfile> Build(
        SimHubDeviceDescriptor descriptor,
        SimHubLedSection section,
        string ledMapKey,
        LedMap map,
        DeviceRegionMap regionMap,
        IEnumerable<LedPalette> palettes)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(palettes);

        // The indexer throws when the descriptor lacks the section; Generate only passes sections
        // the descriptor contains. Each inner list is one button's physical LED indices.
        IReadOnlyList<IReadOnlyList<int>> leds = descriptor.Sections[section];
        Dictionary<int, LedSlot> slots = PhysicalSlots(map);

        // The Extra profile ignores palettes, so it comes back as one profile even when no
        // colorway was loaded.
        if (section == SimHubLedSection.Extra)
        {
            return [BuildAlertsProfile(descriptor, leds, ledMapKey, slots)];
        }

        // Sorted with the same case-insensitive comparer LoadPalettes uses; since OrderBy is
        // stable, profile p here lines up with palettes[p] in Generate, which names the colorway
        // that way.
        return palettes
            .OrderBy(palette => palette.Name, StringComparer.OrdinalIgnoreCase)
            .Select(palette => BuildProfile(descriptor, section, leds, ledMapKey, map, regionMap, palette, slots))
            .ToArray();
    }

    /// <returns>The generated manifest text, for the caller to print or log.</returns>
    public static string Generate(string descriptorsDirectory, string palettesDirectory, string outputDirectory, DateOnly date)
    {
        LedPalette[] palettes = LoadPalettes(palettesDirectory);
        LedMapRegistry maps = new();
        // Maps come from embedded resources, not from a directory argument; each descriptor's file
        // name must match one of their keys.
        maps.LoadFromEmbeddedResources();
        RegionMapRegistry regionMaps = new();

        // Every run regenerates the whole tree, so a wheel or colorway removed from the sources cannot
        // linger on disk as a stale profile; the folder is only ever this tool's own output.
        if (Directory.Exists(outputDirectory))
        {
            Directory.Delete(outputDirectory, true);
        }

        Directory.CreateDirectory(outputDirectory);

        List<GeneratedProfile> written = [];
        HashSet<string> described = new(StringComparer.OrdinalIgnoreCase);
        List<string> noExtra = [];

        // Sorted because directory enumeration order is unspecified; this fixes the order of
        // manifest, readme and zip entries.
        foreach (string descriptorPath in Directory.EnumerateFiles(descriptorsDirectory, "*" + DescriptorSuffix)
            .Order(StringComparer.OrdinalIgnoreCase))
        {
            string fileName = Path.GetFileName(descriptorPath);
            // Cuts the suffix from the end, so wheel-a.device.json becomes wheel-a. An unknown key
            // aborts the run after the output folder has already been emptied.
            string ledMapKey = fileName[..^DescriptorSuffix.Length];
            LedMap map = maps.TryGetLedMap(ledMapKey)
                ?? throw new InvalidDataException(Path.GetFileName(descriptorPath) + " names no simOS LED map.");

            WheelType? wheelType = FindWheelType(ledMapKey);
            // A region map is looked up only when some wheel version uses this map key; otherwise
            // it stays null.
            DeviceRegionMap? regionMap = wheelType is { } wheel ? regionMaps.GetMapForWheelType(wheel) : null;

            SimHubDeviceDescriptor descriptor = SimHubDeviceDescriptor.Parse(File.ReadAllText(descriptorPath));
            // Each wheel gets a subfolder named after its map key, matching
            // GeneratedProfile.RelativePath.
            string folder = Directory.CreateDirectory(Path.Combine(outputDirectory, ledMapKey)).FullName;

            foreach (SimHubLedSection section in SectionOrder.Where(descriptor.Sections.ContainsKey))
            {
                IReadOnlyList<SimHubLedProfile> profiles = Build(descriptor, section, ledMapKey, map, regionMap!, palettes);

                for (int p = 0; p < profiles.Count; p++)
                {
                    // Written as UTF-8 without a byte order mark, the same encoding used for the
                    // manifest and readme.
                    File.WriteAllText(
                        Path.Combine(folder, FileName(profiles[p])),
                        profiles[p].ToJson(),
                        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                    // palettes[p] names the right colorway only because Build emits button
                    // profiles in this array's name order; Extra entries are recorded under the
                    // fixed Alerts name.
                    written.Add(new GeneratedProfile(ledMapKey, section, section == SimHubLedSection.Extra ? AlertsName : palettes[p].Name, profiles[p]));
                }
            }

            // Wheels without an Extra section still get Buttons profiles; they are listed by
            // device name for the manifest and readme.
            if (!descriptor.Sections.ContainsKey(SimHubLedSection.Extra))
            {
                noExtra.Add(descriptor.DeviceName);
            }

            // Recorded case-insensitively so MissingWheels skips every wheel version sharing this
            // map.
            described.Add(ledMapKey);
        }

        IReadOnlyList<(string Wheel, string LedMapKey)> missing = MissingWheels(maps, described);

        // The manifest string is both written and returned; it ends lines with LF while the readme
        // uses CRLF.
        string manifest = WriteManifest(written, missing, noExtra);
        File.WriteAllText(Path.Combine(outputDirectory, ManifestFileName), manifest, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        string readme = WriteReadme(written, missing, noExtra);
        File.WriteAllText(Path.Combine(outputDirectory, ReadmeFileName), readme, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // The zip lands inside the output folder and holds the readme and every profile under its
        // wheel subfolder, but not the manifest.
        WriteZip(Path.Combine(outputDirectory, ZipFileName(date)), written, readme);

        return manifest;
    }

    public static string ZipFileName(DateOnly date)
    {
        // Invariant culture with a fixed yyyy-MM-dd pattern keeps locale-specific digits and
        // separators out of the file name.
        return string.Create(CultureInfo.InvariantCulture, $"IXTADOR-SimHub-button-profiles-{date:yyyy-MM-dd}.zip");
    }

    public static string FileName(SimHubLedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The profile name already carries device, section and colorway, giving one file per
        // profile within a wheel folder.
        return profile.Name + ".ledsprofile";
    }

    /// <summary>
    /// A profile's id, derived rather than generated: the same wheel, section and colorway always name the
    /// same file, so regenerating must not invent ids. A SHA-256 name hash laid out as a GUID, not any
    /// cryptographic use: these profiles are not secrets.
    /// </summary>
    public static Guid ProfileId(string descriptorId, SimHubLedSection section, Guid paletteId)
    {
        ArgumentNullException.ThrowIfNull(descriptorId);

        // The descriptor id is upper-cased so ids differing only in case hash alike; the section
        // is its enum name and the palette id uses the hyphenated D format.
        byte[] name = Encoding.UTF8.GetBytes($"simhub-led-profile|{descriptorId.ToUpperInvariant()}|{section}|{paletteId:D}");
        byte[] hash = SHA256.HashData(name);

        // Overwrites the high nibble with 8, the custom version of RFC 9562 UUIDs: a hash byte
        // 0x3C becomes 0x8C.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x80);
        // Keeps the low six bits and sets the top two to binary 10, the RFC variant: 0xF1 becomes
        // 0xB1.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);

        // Only the first 16 of the 32 hash bytes are used; big-endian layout keeps them in printed
        // order, so the patched bytes land on the version and variant digits.
        return new Guid(hash.AsSpan(0, 16), bigEndian: true);
    }

    /// <summary>
    /// A device's Extra profile: no colorway and no gradient, one container per warning LED handing it the
    /// icon telemetry rule and its fixed colour, plus a blink where the warning latches.
    /// </summary>
    private static SimHubLedProfile BuildAlertsProfile(
        SimHubDeviceDescriptor descriptor,
        IReadOnlyList<IReadOnlyList<int>> leds,
        string ledMapKey,
        Dictionary<int, LedSlot> slots)
    {
        // Only the first physical LED of each Extra entry is looked up; an index the map lacks
        // aborts with a 1-based LED number.
        LedSlot[] wired = leds
            .Select((physical, i) => slots.TryGetValue(physical[0], out LedSlot? slot)
                ? slot
                : throw new InvalidDataException(
                    $"{descriptor.DeviceName} Extra LED {i + 1} drives physical LED {physical[0]}, which the {ledMapKey} LED map does not hold."))
            .ToArray();

        // Needs exactly as many LEDs as WarningIconOrder has icons, each in the Warning role and
        // all in the first LED's group; any mismatch throws.
        if (leds.Count != WarningIconOrder.Count || wired.Any(slot => slot.Role != LedGroupRole.Warning || slot.GroupId != wired[0].GroupId))
        {
            throw new InvalidDataException(descriptor.DeviceName + " Extra LEDs are not a three-LED warning group.");
        }

        List<SimHubLedContainer> containers = [];
        for (int i = 0; i < wired.Length; i++)
        {
            // Positions are 1-based and follow WarningIconOrder, so LED 2 carries both the ABS and
            // traction control containers.
            containers.AddRange(WarningContainers(WarningIconOrder[i], i + 1));
        }

        return new SimHubLedProfile(
            descriptor.DeviceName + " - Extra - Alerts",
            ProfileId(descriptor.UniqueId, SimHubLedSection.Extra, Guid.Empty),
            containers);
    }

    /// <summary>
    /// Builds one StaticColor container per button, in descriptor order, lit with the average of
    /// its cells' gradient colours.
    /// </summary>
    private static SimHubLedProfile BuildProfile(
        SimHubDeviceDescriptor descriptor,
        SimHubLedSection section,
        IReadOnlyList<IReadOnlyList<int>> leds,
        string ledMapKey,
        LedMap map,
        DeviceRegionMap regionMap,
        LedPalette palette,
        Dictionary<int, LedSlot> slots)
    {
        // The cells' own gradient places each button along the wheel, regardless of how the descriptor
        // happens to list its buttons.
        LedSlot[][] buttons = leds
            .Select((physical, i) => physical.Select(led => slots.TryGetValue(led, out LedSlot? slot)
                ? slot
                : throw new InvalidDataException(
                    $"{descriptor.DeviceName} {section} LED {i + 1} drives physical LED {led}, which the {ledMapKey} LED map does not hold.")).ToArray())
            .ToArray();

        // All buttons' cells are painted in one pass so they share one gradient across the wheel.
        RgbColor[] colors = PaintColorway(
            palette,
            map,
            regionMap,
            buttons.SelectMany(slot => slot),
            descriptor.DeviceName);

        List<SimHubLedContainer> containers = [];
        for (int b = 0; b < buttons.Length; b++)
        {
            // Each button must list at least one LED, since its cell count divides the channel
            // sums.
            int cells = buttons[b].Length;
            // Rounded mean per channel: adding half the count before integer division rounds to
            // nearest, so reds 10, 20 and 31 give (61 + 1) / 3 = 20.
            RgbColor idle = new(
                (byte)((buttons[b].Sum(slot => colors[slot.Logical].R) + (cells / 2)) / cells),
                (byte)((buttons[b].Sum(slot => colors[slot.Logical].G) + (cells / 2)) / cells),
                (byte)((buttons[b].Sum(slot => colors[slot.Logical].B) + (cells / 2)) / cells));

            // The label is the group name of the button's first cell, without its cluster prefix.
            string region = buttons[b][0].Group;
            // A group name shared by several buttons is numbered by order of appearance, giving
            // Left 1 and Left 2; a name used once stays bare.
            string description = buttons.Count(slot => slot[0].Group == region) > 1
                ? $"{region} {buttons.Take(b + 1).Count(slot => slot[0].Group == region)}"
                : region;

            containers.Add(new SimHubLedContainer("StaticColor", b + 1, idle, description));
        }

        // The name always says Buttons, while the id hashes the section actually passed in.
        return new SimHubLedProfile($"{descriptor.DeviceName} - {SimHubLedSection.Buttons} - {palette.Name}", ProfileId(descriptor.UniqueId, section, palette.Id), containers);
    }

    /// <summary>
    /// The colourway's gradient rule as the composer builds it, rendered over the wheel's LEDs with every
    /// needed group added to its target. Fails when a needed LED is left unpainted.
    /// </summary>
    private static RgbColor[] PaintColorway(LedPalette palette, LedMap map, DeviceRegionMap regionMap, IEnumerable<LedSlot> needed, string deviceName)
    {
        // Starts from an empty profile so the composer's colourway rules are the only rules
        // present.
        LedProfile colourway = BasicLedProfileComposer.ApplyColourway(
            new LedProfile { Name = palette.Name, WheelKey = string.Empty, Rules = [] },
            palette,
            map,
            regionMap);

        // Single throws unless the composer produced exactly one rule with this id.
        ConditionalRule<SimOs.Core.Led.Effects.ILedEffect> gradient = colourway.Rules.Single(candidate => candidate.Id == "basic-colourway");

        // Copies the rule's targets and appends each needed group once, compared by ordinal id, so
        // buttons the composer left out are still covered.
        List<string> cells = [.. gradient.Target.Ids];
        LedSlot[] wanted = needed.ToArray();
        foreach (LedSlot slot in wanted)
        {
            if (!cells.Contains(slot.GroupId, StringComparer.Ordinal))
            {
                cells.Add(slot.GroupId);
            }
        }

        // Both arrays are indexed by logical LED; written marks the entries the renderer actually
        // set.
        RgbColor[] colors = new RgbColor[map.ProfileLedCount];
        bool[] written = new bool[map.ProfileLedCount];

        // Renders against a copy of the target carrying the widened id list, with empty telemetry.
        SimOs.Core.Led.Effects.Rendering.GradientRenderer.Render(
            (SimOs.Core.Led.Effects.GradientEffect)gradient.Then,
            new SimOs.Core.Led.Effects.Rendering.EffectRenderContext { Map = map, Target = gradient.Target with { Ids = cells }, Telemetry = new() },
            colors,
            written);

        foreach (LedSlot slot in wanted)
        {
            // A needed LED the gradient skipped would keep a default colour, so the run fails
            // naming its group.
            if (!written[slot.Logical])
            {
                throw new InvalidDataException(deviceName + " " + slot.Group + " is not reached by the colorway gradient.");
            }
        }

        return colors;
    }

    private static IEnumerable<SimHubLedContainer> WarningContainers(WarningIcon icon, int position)
    {
        // Car maps to two containers at one position, ABS and traction control; only the pit
        // limiter and low fuel blink.
        return icon switch
        {
            WarningIcon.Triangle => [new SimHubLedContainer("Status.SpeedLimiter", position, Yellow, "Pit limiter", BlinkDelayMs: PitLimiterBlinkDelayMs)],
            WarningIcon.Car =>
            [
                new SimHubLedContainer("Status.AbsActive", position, Yellow, "ABS active"),
                new SimHubLedContainer("Status.TCActive", position, Magenta, "Traction control active")
            ],
            WarningIcon.Fuel => [new SimHubLedContainer("Status.LowFuelRemainingLapsAlert", position, Red, "Low fuel", BlinkDelayMs: LowFuelBlinkDelayMs)],
            _ => throw new ArgumentOutOfRangeException(nameof(icon), icon, null),
        };
    }

    /// <summary>Every LED the wheel drives, keyed by physical index; the first group to claim an index keeps it.</summary>
    private static Dictionary<int, LedSlot> PhysicalSlots(LedMap map)
    {
        Dictionary<int, LedSlot> slots = [];
        foreach (LedCluster cluster in map.Clusters)
        {
            foreach (LedGroup group in cluster.Groups)
            {
                for (int i = 0; i < group.Indices.Length; i++)
                {
                    // Logical index is the group's start plus offset: a group starting at 10 with
                    // indices 40 and 41 yields logical 10 and 11. TryAdd leaves an index claimed
                    // by an earlier group untouched.
                    slots.TryAdd(group.Indices[i], new LedSlot(group.LogicalStart + i, cluster.Name + "." + group.Name, group.Name, group.Role));
                }
            }
        }

        return slots;
    }

    /// <summary>The wheel that drives a LED map; several wheel versions share one map.</summary>
    private static WheelType? FindWheelType(string ledMapKey)
    {
        // Returns the first wheel version whose key matches case-insensitively, or null when none
        // uses this map.
        foreach (Wheel wheel in Constants.WheelVersions)
        {
            if (string.Equals(wheel.LedMapKey, ledMapKey, StringComparison.OrdinalIgnoreCase))
            {
                return wheel.WheelType;
            }
        }

        return null;
    }

    private static LedPalette[] LoadPalettes(string directory)
    {
        // Read through the versioned loader targeting version 1; a null result aborts the run.
        VersionedJsonLoader<LedPalette> loader = new(targetVersion: 1);
        List<LedPalette> result = [];

        foreach (string path in Directory.EnumerateFiles(directory, "*.palette.json"))
        {
            using FileStream stream = File.OpenRead(path);
            LedPalette palette = loader.Load(stream) ?? throw new InvalidDataException(Path.GetFileName(path) + " is not a readable colorway.");

            // Only built-in palettes with at least one colour become colorways; others are skipped
            // without notice.
            if (palette.Kind == PaletteKind.BuiltIn && palette.Colors.Length > 0)
            {
                result.Add(palette);
            }
        }

        // Sorted by name because enumeration order is unspecified; Build and Generate both depend
        // on this order.
        return result.OrderBy(palette => palette.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Wheels whose LED map has a button group but no descriptor, so no SimHub profile yet.</summary>
    private static IReadOnlyList<(string Wheel, string LedMapKey)> MissingWheels(LedMapRegistry maps, HashSet<string> described)
    {
        // Keeps LED-capable wheels whose map key was not described and whose map has a Button
        // group, then folds versions sharing a key into one entry named after the first, sorted by
        // that name.
        return Constants.WheelVersions
            .Where(wheel => wheel.SupportsLed && wheel.LedMapKey is { } key && !described.Contains(key))
            .Where(wheel => maps.TryGetLedMap(wheel.LedMapKey) is { } map &&
                map.GetAllGroups().Any(group => group.Role is LedGroupRole.Button))
            .GroupBy(wheel => wheel.LedMapKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => (group.First().Name, group.Key))
            .OrderBy(wheel => wheel.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string WriteManifest(
        IReadOnlyList<GeneratedProfile> written,
        IReadOnlyList<(string Wheel, string LedMapKey)> missing,
        IReadOnlyList<string> noExtra)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream.
        using (var writer = new Utf8JsonWriter(stream, ManifestOptions))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("profiles");

            foreach (GeneratedProfile profile in written)
            {
                writer.WriteStartObject();
                writer.WriteString("wheel", profile.LedMapKey);
                writer.WriteString("section", profile.Section.ToString());
                writer.WriteString("colorway", profile.Colorway);
                writer.WriteString("file", profile.RelativePath);
                writer.WriteString("profileId", profile.Profile.ProfileId.ToString("D", CultureInfo.InvariantCulture));
                writer.WriteStartArray("containers");
                foreach (SimHubLedContainer container in profile.Profile.Containers)
                {
                    // Idle colour and blink are appended only when the container sets them, so a
                    // line reads position, description, container type and colour, then any
                    // extras.
                    string idle = container.IdleColor is { } color ? ", idle " + SimHubLedProfile.FormatColor(color) : string.Empty;
                    string blink = container.BlinkDelayMs is { } delay ? $", blink {delay} ms" : string.Empty;

                    writer.WriteStringValue(string.Create(
                        CultureInfo.InvariantCulture,
                        $"{container.Position} {container.Description}: {container.ContainerType} {SimHubLedProfile.FormatColor(container.Color)}{idle}{blink}"));
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteStartArray("descriptorNeeded");
            foreach ((string wheel, string ledMapKey) in missing)
            {
                writer.WriteStartObject();
                writer.WriteString("wheel", wheel);
                writer.WriteString("ledMapKey", ledMapKey);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteStartArray("noExtraSection");
            foreach (string wheel in noExtra)
            {
                writer.WriteStringValue(wheel);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // Appends the final LF the JSON writer does not add.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    private static string WriteReadme(
        IReadOnlyList<GeneratedProfile> written,
        IReadOnlyList<(string Wheel, string LedMapKey)> missing,
        IReadOnlyList<string> noExtra)
    {
        // The readme uses CRLF line ends and tab-separated columns, one row per written profile.
        StringBuilder readme = new StringBuilder()
            .Append("IXTADOR SimHub button and extra LED profiles\r\n\r\n")
            .Append($"Each file is a SimHub LED profile for one wheel's {SimHubLedSection.Buttons} or {SimHubLedSection.Extra} LEDs section in one simOS colorway.\r\n")
            .Append($"{SimHubLedSection.Buttons} profiles light every button in the colorway. The one {SimHubLedSection.Extra} profile per wheel lights the warning LEDs from telemetry and leaves them off otherwise.\r\n\r\n")
            .Append("Wheel\tSection\tColorway\tFile\r\n");

        foreach (GeneratedProfile profile in written)
        {
            readme.Append(CultureInfo.InvariantCulture, $"{profile.LedMapKey}\t{profile.Section}\t{profile.Colorway}\t{profile.RelativePath}\r\n");
        }

        // Optional sections appear only when they have entries.
        if (missing.Count > 0)
        {
            readme.Append("\r\nNot generated, no SimHub device descriptor yet:\r\n");
            foreach ((string wheel, _) in missing)
            {
                readme.Append(CultureInfo.InvariantCulture, $"{wheel}\r\n");
            }
        }

        if (noExtra.Count > 0)
        {
            readme.Append($"\r\nNo {SimHubLedSection.Extra} LEDs section in the descriptor, so no {SimHubLedSection.Extra} profiles:\r\n");
            foreach (string wheel in noExtra)
            {
                readme.Append(CultureInfo.InvariantCulture, $"{wheel}\r\n");
            }
        }

        return readme.ToString();
    }

    private static void WriteZip(string path, IReadOnlyList<GeneratedProfile> written, string readme)
    {
        using ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create);

        // Scoped so the readme entry stream closes before the next entry is created, as a zip
        // archive in Create mode writes one entry at a time.
        using (StreamWriter writer = new(archive.CreateEntry(ReadmeFileName).Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            writer.Write(readme);
        }

        // Entry names are the forward-slash relative paths, giving one folder per wheel inside the
        // archive.
        foreach (GeneratedProfile profile in written)
        {
            using StreamWriter writer = new(archive.CreateEntry(profile.RelativePath).Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            writer.Write(profile.Profile.ToJson());
        }
    }

    /// <summary>
    /// Order matters only through WarningIconOrder, which assigns icons to LED positions.
    /// </summary>
    public enum WarningIcon
    {
        Triangle,
        Car,
        Fuel
    }

    /// <summary>Where a button LED sits: its position in the colorway gradient, and what the LED map calls it.</summary>
    private sealed record LedSlot(int Logical, string GroupId, string Group, LedGroupRole? Role);

    private sealed record GeneratedProfile(string LedMapKey, SimHubLedSection Section, string Colorway, SimHubLedProfile Profile)
    {
        /// <summary>
        /// A forward slash serves both the manifest text and zip entry names, where it is the path
        /// separator.
        /// </summary>
        public string RelativePath => LedMapKey + "/" + FileName(Profile);
    }
}
