using System.Text;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Templates;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Builds the trigger and scheduler lists displayed by the designer, given the user's editable
/// popup and overlay definitions. Pure data transforms — no I/O, UI, or timers.
/// </summary>
public static class DesignerTriggerCatalog
{
    // Display-name parts whose derived capitalisation should instead read as an acronym.
    private static readonly Dictionary<string, string> Acronyms = new(StringComparer.Ordinal)
    {
        ["Drs"] = "DRS", ["Abs"] = "ABS", ["Led"] = "LED"
    };

    /// <summary>
    /// Flag-based popups get one trigger row per possible flag state using that state's
    /// display name; other popups get a single trigger row using the popup's own name.
    /// </summary>
    public static IReadOnlyList<PopupTriggerItem> BuildPopupTriggers(IEnumerable<EditablePopupDefinition> popups)
    {
        var items = new List<PopupTriggerItem>();
        // A null source gives an empty list rather than throwing.
        if (popups == null) return items;

        foreach (var popup in popups)
        {
            if (popup.PopupType == PopupType.Flag)
            {
                // One row per flag state, so N flag alerts produce N × FlagVisualCatalog.All.Count
                // rows, each carrying its flag type for matching.
                foreach (var flag in FlagVisualCatalog.All)
                {
                    items.Add(new PopupTriggerItem(
                        $"{popup.Name} ({flag.Name})", popup.Id,
                        popup.PopupType, popup.Priority, popup.IsAlertBanner, flag.Type));
                }
            }
            else
            {
                items.Add(new PopupTriggerItem(
                    popup.Name, popup.Id, popup.PopupType, popup.Priority, popup.IsAlertBanner, FlagType.None));
            }
        }

        return items;
    }

    public static IReadOnlyList<OverlayTriggerItem> BuildOverlayTriggers(IEnumerable<EditableOverlayDefinition> overlays)
    {
        var items = new List<OverlayTriggerItem>();
        if (overlays == null) return items;

        foreach (var overlay in overlays)
        {
            items.Add(new OverlayTriggerItem(overlay.Name, overlay.Id, overlay.OverlayType));
        }

        return items;
    }

    /// <summary>
    /// One entry per popup type, used to pick a creation template. A built-in default definition is
    /// offered when one exists for the type; types with no built-in define a new popup from scratch.
    /// </summary>
    public static IReadOnlyList<PopupTemplateItem> BuildPopupTemplates()
    {
        var items = new List<PopupTemplateItem>();
        var covered = new HashSet<PopupType>();

        foreach (var definition in BuiltInPopupDefinitions.GetDefaults())
        {
            items.Add(new PopupTemplateItem(definition.Name, definition, definition.PopupType));
            // Several built-ins may share a type; each is still listed, and only the fallback is
            // suppressed.
            covered.Add(definition.PopupType);
        }

        foreach (var type in Enum.GetValues<PopupType>())
        {
            // Add returns false for types already covered by a built-in, so each type gets at most
            // one fallback entry, and built-ins appear first in their own order.
            if (covered.Add(type))
            {
                items.Add(new PopupTemplateItem(GetDisplayName(type), null, type));
            }
        }

        return items;
    }

    /// <summary>
    /// One entry per overlay type, used to pick a creation template. A built-in default definition
    /// is offered when one exists for the type; types with no built-in define a new overlay from scratch.
    /// </summary>
    public static IReadOnlyList<OverlayTemplateItem> BuildOverlayTemplates()
    {
        var items = new List<OverlayTemplateItem>();
        // Seeding None means the placeholder type is never offered as a template, even if a
        // built-in definition uses it.
        var covered = new HashSet<OverlayType> { OverlayType.None };

        foreach (var definition in BuiltInOverlayDefinitions.GetDefaults())
        {
            items.Add(new OverlayTemplateItem(definition.Name, definition, definition.OverlayType));
            covered.Add(definition.OverlayType);
        }

        foreach (var type in Enum.GetValues<OverlayType>())
        {
            if (covered.Add(type))
            {
                items.Add(new OverlayTemplateItem(GetDisplayName(type), null, type));
            }
        }

        return items;
    }

    public static string GetDisplayName(PopupType type) => Humanize(type.ToString());

    public static string GetDisplayName(OverlayType type) => Humanize(type.ToString());

    // PascalCase -> spaced words, plus known acronym expansions (e.g. "DrsLedIndicator" -> "DRS LED Indicator").
    private static string Humanize(string name)
    {
        // The extra 8 covers the inserted spaces for typical names; the builder grows if more are
        // needed.
        var words = new StringBuilder(name.Length + 8);
        var wordStart = 0;

        for (var i = 1; i <= name.Length; i++)
        {
            // A boundary falls only on a lowercase-to-uppercase step, so runs of capitals stay
            // together: "ABSMode" splits as "ABSMode" alone, never "A B S". i == name.Length
            // flushes the final word; an empty name yields an empty string.
            var startsNewWord = i >= name.Length || (char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]));
            if (!startsNewWord) continue;

            if (words.Length > 0) words.Append(' ');
            var word = name[wordStart..i];
            // Lookup is ordinal and whole-word, so "Drs" maps to "DRS" but "Drsx" is left as is.
            words.Append(Acronyms.TryGetValue(word, out var acronym) ? acronym : word);
            wordStart = i;
        }

        return words.ToString();
    }
}
