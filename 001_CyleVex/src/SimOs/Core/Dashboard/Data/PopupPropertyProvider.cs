/*
 * Copies the active popup's title, subtitle and icon path into a PropertyBag, plus a numeric flag
 * telling whether a subtitle exists. GetPropertyDefinitions supplies registry metadata, Create
 * resolves the four names to slots, and Update writes each slot that was found.
 */
using SimOs.Core.Dashboard.Popups;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Provides typed PropertyBag access for popup properties.
/// Slots are cached at construction for zero string lookup.
/// </summary>
public sealed class PopupPropertyProvider
{
    /// <summary>
    /// Cached slot indices; -1 means the name was not in the registry, and the matching write is
    /// skipped.
    /// </summary>
    private readonly int _titleSlot;
    private readonly int _subtitleSlot;
    private readonly int _iconPathSlot;
    private readonly int _hasSubtitleSlot;

    /// <summary>
    /// Private, so construction goes through Create. These names must match those in
    /// GetPropertyDefinitions.
    /// </summary>
    private PopupPropertyProvider(PropertyRegistry registry)
    {
        _titleSlot = registry.GetSlot("Popup.Title");
        _subtitleSlot = registry.GetSlot("Popup.Subtitle");
        _iconPathSlot = registry.GetSlot("Popup.IconPath");
        _hasSubtitleSlot = registry.GetSlot("Popup.HasSubtitle");
    }

    /// <summary>
    /// Updates a PropertyBag with popup data.
    /// </summary>
    public void Update(PropertyBag bag, ActivePopup popup)
    {
        if (_titleSlot >= 0)
            bag.SetString(_titleSlot, popup.Title);

        if (_subtitleSlot >= 0)
            bag.SetString(_subtitleSlot, popup.Subtitle);

        if (_iconPathSlot >= 0)
            bag.SetString(_iconPathSlot, popup.IconPath);

        // Null and empty subtitles both give 0, and anything else gives 1. For example, Subtitle
        // "" stores "" in the subtitle slot and 0 in the flag.
        if (_hasSubtitleSlot >= 0)
            bag.SetNumeric(_hasSubtitleSlot, string.IsNullOrEmpty(popup.Subtitle) ? 0 : 1);
    }

    /// <summary>
    /// Gets the static property definitions for registry building.
    /// </summary>
    public static IReadOnlyList<PropertyMetadata> GetPropertyDefinitions() =>
    [
        new()
        {
            // HasSubtitle omits IsNumeric, so it defaults to numeric with FormatString "0"; the
            // three text properties are marked non-numeric.
            Name = "Popup.Title",
            Label = "Popup Title",
            ShortLabel = "TITLE",
            Category = "Popup",
            IsNumeric = false
        },
        new()
        {
            Name = "Popup.Subtitle",
            Label = "Popup Subtitle",
            ShortLabel = "SUB",
            Category = "Popup",
            IsNumeric = false
        },
        new()
        {
            Name = "Popup.IconPath",
            Label = "Popup Icon",
            ShortLabel = "ICON",
            Category = "Popup",
            IsNumeric = false
        },
        new()
        {
            Name = "Popup.HasSubtitle",
            Label = "Has Subtitle",
            ShortLabel = "HAS",
            Category = "Popup"
        },
    ];

    /// <summary>
    /// Creates a PopupPropertyProvider for slot-based lookup.
    /// </summary>
    public static PopupPropertyProvider Create(PropertyRegistry registry) => new(registry);
}
