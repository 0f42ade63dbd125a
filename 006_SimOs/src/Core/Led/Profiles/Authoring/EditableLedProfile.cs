using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Models;

namespace SimOs.Core.Led.Profiles.Authoring;

public partial class EditableLedProfile : ObservableObject
{
    [ObservableProperty] string name = string.Empty;
    [ObservableProperty] string carId = string.Empty;
    [ObservableProperty] string carClass = string.Empty;
    [ObservableProperty] int ledCount;
    [ObservableProperty] int redlineBlinkInterval;
    [ObservableProperty] string redlineColor = string.Empty;
    [ObservableProperty] ObservableCollection<EditableLedColor> ledColors = new();
    [ObservableProperty] ObservableCollection<EditableGearThresholds> gears = new();

    public static EditableLedProfile FromDomain(LovelyCarDataLedProfile domain)
    {
        ArgumentNullException.ThrowIfNull(domain);

        var editable = new EditableLedProfile
        {
            Name = domain.Name,
            CarId = domain.CarId,
            CarClass = domain.CarClass,
            LedCount = domain.LedNumber,
            RedlineBlinkInterval = domain.RedlineBlinkInterval,
            RedlineColor = domain.LedColor.TryGetValue("redline", out var redline) ? redline : string.Empty
        };

        // Exactly LedNumber color entries are created, and a missing key passes null to ParseHex.
        for (var i = 1; i <= domain.LedNumber; i++)
        {
            var key = $"led{i}color";
            string? hex = domain.LedColor.TryGetValue(key, out var v) ? v : null;
            editable.LedColors.Add(new EditableLedColor(i, EditableLedColor.ParseHex(hex)));
        }

        foreach (var key in OrderGearKeys(domain.LedRpm.Keys))
        {
            var gearRow = domain.LedRpm[key];
            var g = new EditableGearThresholds
            {
                GearKey = key,
                Redline = gearRow.TryGetValue("redline", out var rl) ? rl : 0
            };
            for (var i = 1; i <= domain.LedNumber; i++)
            {
                var thresholdKey = $"led{i}rpm";
                if (gearRow.TryGetValue(thresholdKey, out var t))
                    g.Thresholds.Add(t);
            }
            editable.Gears.Add(g);
        }

        return editable;
    }

    public LovelyCarDataLedProfile ToDomain()
    {
        var ledColors = new Dictionary<string, string>();
        // An empty redline color is left out rather than stored as an empty value.
        if (!string.IsNullOrEmpty(RedlineColor))
            ledColors["redline"] = RedlineColor;
        // Color keys follow LedColors.Count, not LedCount, so the two can disagree in the result.
        for (var i = 0; i < LedColors.Count; i++)
            ledColors[$"led{i + 1}color"] = LedColors[i].ToHex();

        var ledRpm = new Dictionary<string, Dictionary<string, int>>();
        foreach (var g in Gears)
        {
            // Every gear row gets a redline entry, including the 0 that FromDomain uses when one
            // was absent.
            var row = new Dictionary<string, int> { ["redline"] = g.Redline };
            for (var i = 0; i < g.Thresholds.Count; i++)
                row[$"led{i + 1}rpm"] = g.Thresholds[i];
            ledRpm[g.GearKey] = row;
        }

        return new LovelyCarDataLedProfile
        {
            Name = Name,
            CarId = CarId,
            CarClass = CarClass,
            LedNumber = LedCount,
            RedlineBlinkInterval = RedlineBlinkInterval,
            LedColor = ledColors,
            LedRpm = ledRpm
        };
    }

    /// <summary>
    /// The ordering ignores case: R sorts first (-1), N next (0), numeric keys by value, and
    /// anything else last. OrderBy is stable, so unrecognised keys keep their input order. Example:
    /// "3","n","R","1" gives R, n, 1, 3.
    /// </summary>
    private static IEnumerable<string> OrderGearKeys(IEnumerable<string> keys) =>
        keys.OrderBy(k =>
        {
            return k.ToUpperInvariant() switch
            {
                "R" => -1,
                "N" => 0,
                _ when int.TryParse(k, out var n) => n,
                _ => int.MaxValue
            };
        });
}
