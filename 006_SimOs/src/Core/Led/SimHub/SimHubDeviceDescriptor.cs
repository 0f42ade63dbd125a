/*
 * Reads a device descriptor JSON and works out, for its buttons section and its extra LED section,
 * which physical LED indexes each logical item drives. Parse reads the id and a display name, then
 * asks SectionCount whether each section is present, enabled and non-empty. Only for such a
 * section does it call PhysicalLeds, which walks the shared physical mapping list. A section that
 * is skipped gets no key in Sections. A mapping that points outside its section, a nonzero repeat
 * mode, or an item left without any LED throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.SimHub;

public sealed record SimHubDeviceDescriptor(
    string UniqueId,
    string DeviceName,
    IReadOnlyDictionary<SimHubLedSection, IReadOnlyList<IReadOnlyList<int>>> Sections)
{
    /// <summary>
    /// SourceRole values in a mapping item that mark the physical LED as fed by the buttons section
    /// or by the extra section.
    /// </summary>
    private const int ButtonsSourceRole = 2;
    private const int ExtraSourceRole = 3;

    public static SimHubDeviceDescriptor Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var uniqueId = root.GetProperty("DescriptorUniqueId").GetString()
            ?? throw new InvalidDataException("The descriptor has no DescriptorUniqueId.");
        var device = root.GetProperty("DeviceDescription");
        // A missing brand or product interpolates as empty, and Trim removes the leftover space,
        // so "Acme" plus null gives "Acme".
        var deviceName = $"{device.GetProperty("BrandName").GetString()} {device.GetProperty("ProductName").GetString()}".Trim();
        var leds = root.GetProperty("LedsFeature");
        var mappings = leds.GetProperty("PhysicalLedsMappings").GetProperty("Items");
        var sections = new Dictionary<SimHubLedSection, IReadOnlyList<IReadOnlyList<int>>>();
        if (SectionCount(leds, "LogicalButtonsSection", s => s.GetProperty("Items").GetArrayLength()) is { } buttonCount)
            sections[SimHubLedSection.Buttons] = PhysicalLeds(deviceName, "button", mappings, ButtonsSourceRole, buttonCount);
        if (SectionCount(leds, "LogicalExtraSection", s => s.GetProperty("LedCount").GetInt32()) is { } extraCount)
            sections[SimHubLedSection.Extra] = PhysicalLeds(deviceName, "extra LED", mappings, ExtraSourceRole, extraCount);
        return new(uniqueId, deviceName, sections);
    }

    private static int? SectionCount(JsonElement leds, string name, Func<JsonElement, int> count)
    {
        // Yields null when the section is absent, not an object, disabled, or counts zero or less;
        // on success the count delegate is evaluated a second time.
        if (!leds.TryGetProperty(name, out var section) || section.ValueKind != JsonValueKind.Object ||
            !section.GetProperty("IsEnabled").GetBoolean() || count(section) <= 0)
            return null;
        return count(section);
    }

    private static IReadOnlyList<IReadOnlyList<int>> PhysicalLeds(
        string deviceName, string noun, JsonElement mappings, int sourceRole, int count)
    {
        // One list per logical item, indexed by the mapping's zero-based SourceIndex.
        var lists = new List<int>[count];
        for (var i = 0; i < count; i++) lists[i] = new();
        // Advances over every mapping item, whatever its role, by the number of physical LEDs that
        // item covers.
        var physicalLed = 0;
        foreach (var item in mappings.EnumerateArray())
        {
            if (item.TryGetProperty("SourceRole", out var role) && role.GetInt32() == sourceRole)
            {
                var sourceIndex = item.GetProperty("SourceIndex").GetInt32();
                var repeatCount = item.TryGetProperty("RepeatCount", out var repeat) ? repeat.GetInt32() : 1;
                if (item.TryGetProperty("RepeatMode", out var mode) && mode.GetInt32() != 0)
                    throw new InvalidDataException($"{deviceName} physical LED {physicalLed} uses RepeatMode {mode.GetInt32()}.");
                // The message shows the index one-based, so SourceIndex 5 with count 5 reads "6 of
                // 5".
                if (sourceIndex < 0 || sourceIndex >= count)
                    throw new InvalidDataException($"{deviceName} physical LED {physicalLed} names {noun} {sourceIndex + 1} of {count}.");
                // Example: at physicalLed 4 with RepeatCount 3 and SourceIndex 0, item 0 gains 4,
                // 5 and 6, and the counter below moves on to 7; a RepeatCount of 0 or less still
                // claims one LED.
                for (var r = 0; r < Math.Max(1, repeatCount); r++) lists[sourceIndex].Add(physicalLed + r);
            }
            physicalLed += Math.Max(1, item.TryGetProperty("RepeatCount", out var itemRepeat) ? itemRepeat.GetInt32() : 1);
        }
        // Every logical item must drive at least one physical LED, or the descriptor is rejected.
        for (var i = 0; i < count; i++)
            if (lists[i].Count == 0)
                throw new InvalidDataException($"{deviceName} {noun} {i + 1} drives no physical LED.");
        return lists.Select(list => (IReadOnlyList<int>)list.AsReadOnly()).ToArray();
    }
}
