/*
 * Builds the rows shown in a property picker list, each carrying display text plus flags for
 * visibility bindings. A plain picker entry gives only a name and a label. A fuzzy search result
 * also supplies category, description and a category emoji. Registry metadata, when found, adds a
 * type/unit caption and a live value read through caller-supplied lookups. Every field is fixed at
 * construction except IsHighlighted, the only property that raises PropertyChanged, so selection
 * highlighting can change while the row stays bound.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using MS = System.Windows.Media;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Controls.Designer;

// A single row in the property picker results: name, label, category,
// description, type/unit info, the current live value and a highlight flag.
public sealed class PropertyResultItem : INotifyPropertyChanged
{
    // Builds a row from a simple {Value, Label} picker entry.
    public PropertyResultItem(PropertyPickerEntry entry)
    {
        // The entry's Value becomes Name, while Description, TypeAndUnit and LiveValue stay null
        // and HasDistinctName stays false, so the bindings hide those details for these rows.
        Name = entry.Value;
        Label = entry.Label;
        Category = string.Empty;
        CategoryEmoji = string.Empty;
    }

    // Builds a row from a fuzzy search result. When the registry has no
    // metadata for the property, TypeAndUnit and LiveValue stay null.
    public PropertyResultItem(
        FuzzyMatcher.SearchResult searchResult,
        PropertyRegistry registry,
        Func<string, double?> numericLookup,
        Func<string, string> stringLookup)
    {
        Name = searchResult.Property.Name;
        Label = searchResult.Property.Label;
        Category = searchResult.Property.Category;
        Description = searchResult.Property.Description;
        // The category is matched exactly and case-sensitively, so an unknown or empty category
        // falls to the default glyph.
        CategoryEmoji = GetCategoryEmoji(Category);

        var meta = registry.GetMetadata(Name);
        if (meta is not null)
        {
            var numericLabel = meta.IsNumeric ? "number" : "text";
            // For example, unit "km/h" on a numeric, unscaled property gives "km/h • number", no
            // unit gives just "number", and a display-scaled property gets the fraction-scale
            // string inserted between unit and kind.
            TypeAndUnit = string.IsNullOrEmpty(meta.Unit)
                ? numericLabel
                : meta.IsDisplayScaled
                    ? $"{meta.Unit} • {Resources.Strings.CommonStrings.RuleThreshold_FractionScale} • {numericLabel}"
                    : $"{meta.Unit} • {numericLabel}";
        }
        else
        {
            TypeAndUnit = null;
        }

        // A property with no metadata gets no live value, even if the lookups could answer for its
        // name.
        LiveValue = ResolveLiveValue(numericLookup, stringLookup, meta);
        // The comparison is ordinal and case-sensitive, so "Speed" and "speed" count as distinct.
        HasDistinctName = !string.Equals(Name, Label, StringComparison.Ordinal);
    }

    public string Name { get; }
    public string Label { get; }
    public string Category { get; }
    public string Description { get; }
    public string? TypeAndUnit { get; }
    public string? LiveValue { get; }
    public string CategoryEmoji { get; }
    public bool HasDistinctName { get; }

    // Convenience flags for visibility bindings.
    public bool HasTypeAndUnit => !string.IsNullOrEmpty(TypeAndUnit);
    public bool HasLiveValue => !string.IsNullOrEmpty(LiveValue);

    private bool _isHighlighted;
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            // Notifying only on a real change avoids needless binding refreshes when the same
            // value is reassigned.
            if (_isHighlighted != value)
            {
                _isHighlighted = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private static string GetCategoryEmoji(string category)
    {
        return category switch
        {
            "Core"        => "🏎",
            "Fuel"         => "⛽",
            "Session"      => "🏁",
            "Engine"       => "🔧",
            "Temperatures" => "🌡",
            "Tires"        => "🛞",
            "Tyres"        => "🛞",
            "Timing"       => "📊",
            "LapTimes"     => "📊",
            "Controller"   => "🎮",
            "Device"       => "📱",
            "Car"          => "🚗",
            "CarSettings"  => "⚙",
            "Flags"        => "🚩",
            "Weather"      => "🌤",
            "Pit"          => "🔧",
            _              => "📋"
        };
    }

    private static string? ResolveLiveValue(
        Func<string, double?> numericLookup,
        Func<string, string> stringLookup,
        SimOs.Core.Dashboard.Data.PropertyMetadata? meta)
    {
        if (meta is null) return null;
        // The numeric lookup wins when it yields a value, which is multiplied by DisplayScale and
        // formatted invariantly, e.g. 0.25 with scale 100 and format "0" gives "25".
        if (numericLookup is not null)
        {
            var numeric = numericLookup(meta.Name);
            if (numeric.HasValue)
            {
                return (numeric.Value * meta.DisplayScale)
                    .ToString(meta.FormatString, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        if (stringLookup is not null)
        {
            var text = stringLookup(meta.Name);
            // An empty string counts as no value, so the row shows no live value rather than a
            // blank.
            if (!string.IsNullOrEmpty(text))
                return text;
        }
        return null;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName fills in the calling property's name, here "IsHighlighted".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
