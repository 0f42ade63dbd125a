/*
 * Supplies the built-in popup templates: a card with an accent bar, title and optional subtitle,
 * and a three-column alert banner. Each template method builds a fresh ComponentTemplate, so
 * callers get instances they can change without affecting later calls. GetAll and GetById rebuild
 * the list each time they look templates up.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Templates;

public static class SystemPopupTemplates
{
    /// <summary>
    /// Warning triangle with an exclamation mark, drawn as three path contours: the outer
    /// triangle, the bar of the mark and its dot.
    /// </summary>
    private const string WarningIconPath =
        "M10.9 4.5 Q12 2.6 13.1 4.5 L20.9 18 Q22 19.9 19.8 19.9 L4.2 19.9 Q2 19.9 3.1 18 Z " +
        "M10.8 9.4 L10.8 13 Q10.8 14.2 12 14.2 Q13.2 14.2 13.2 13 L13.2 9.4 Q13.2 8.2 12 8.2 Q10.8 8.2 10.8 9.4 Z " +
        "M10.7 17.2 Q10.7 18.5 12 18.5 Q13.3 18.5 13.3 17.2 Q13.3 15.9 12 15.9 Q10.7 15.9 10.7 17.2 Z";

    /// <summary>
    /// The returned list holds exactly two templates, in this order, created anew on each call.
    /// </summary>
    public static IReadOnlyList<ComponentTemplate> GetAll()
    {
        return
        [
            PopupCard(),
            AlertBanner()
        ];
    }

    /// <summary>
    /// Compares ids with ordinal, case-sensitive equality: "system:popup-card" returns the card,
    /// while "System:Popup-Card" or an unknown id returns null. Both templates are constructed for
    /// every lookup.
    /// </summary>
    public static ComponentTemplate? GetById(string templateId)
    {
        foreach (var template in GetAll())
        {
            if (template.TemplateId == templateId)
                return template;
        }
        return null;
    }

    /// <summary>
    /// The two column widths sum to 1.0, giving the narrow first column to the accent bar and the
    /// rest to the text. The title sits at the bottom of row 0 and the subtitle at the top of row
    /// 1, so the two lines meet at the middle of the card. The subtitle's visibility follows
    /// Popup.HasSubtitle.
    /// </summary>
    public static ComponentTemplate PopupCard() => new()
    {
        TemplateId = "system:popup-card",
        Name = "Popup Card",
        Target = TemplateTarget.Popup,
        IsSystem = true,
        Description = "Card popup with accent bar, title, and optional subtitle.",
        Grid = new DashboardGridDefinition
        {
            Columns = 2,
            Rows = 2,
            ColumnWidths = [0.05, 0.95],
            Padding = 8,
            CellGap = 2
        },
        Components =
        [
            new()
            {
                // RowSpan 2 stretches the bar down both rows, beside the title and the subtitle.
                Id = "accent-bar",
                Type = ComponentType.Shape,
                Column = 0,
                Row = 0,
                RowSpan = 2,
                Style = new ComponentStyleOverrides { CornerRadius = 2 }
            },
            new()
            {
                Id = "title",
                Type = ComponentType.Text,
                Column = 1,
                Row = 0,
                DataBinding = "Popup.Title",
                Style = new ComponentStyleOverrides
                {
                    FontSize = 14,
                    FontWeight = 700,
                    HorizontalAlignment = HorizontalContentAlignment.Center,
                    VerticalAlignment = VerticalContentAlignment.End
                }
            },
            new()
            {
                Id = "subtitle",
                Type = ComponentType.Text,
                Column = 1,
                Row = 1,
                DataBinding = "Popup.Subtitle",
                VisibilityBinding = "Popup.HasSubtitle",
                Style = new ComponentStyleOverrides
                {
                    FontSize = 12,
                    FontWeight = 600,
                    IsLabel = true,
                    HorizontalAlignment = HorizontalContentAlignment.Center,
                    VerticalAlignment = VerticalContentAlignment.Start
                }
            }
        ]
    };

    /// <summary>
    /// Column widths 0.12, 0.76 and 0.12 sum to 1.0 and are symmetric, so the title column sits
    /// between two equal icon columns. Padding is 10 and CellGap is left at its default.
    /// </summary>
    public static ComponentTemplate AlertBanner() => new()
    {
        TemplateId = "system:popup-alert-banner",
        Name = "Alert Banner",
        Target = TemplateTarget.Popup,
        IsSystem = true,
        Description = "Full-width alert banner with icons and centered text.",
        Grid = new DashboardGridDefinition
        {
            Columns = 3,
            Rows = 1,
            ColumnWidths = [0.12, 0.76, 0.12],
            Padding = 10
        },
        Components =
        [
            new()
            {
                // Both icons use the same binding, a white accent, size 24 and the warning path as
                // IconPathOverride, and differ only in column. A change to one side's style must
                // be copied to the other to keep the banner symmetric.
                Id = "icon-left",
                Type = ComponentType.Icon,
                Column = 0,
                Row = 0,
                IconBinding = "Popup.IconPath",
                Style = new ComponentStyleOverrides
                {
                    AccentColor = ArgbColors.White,
                    IconPathOverride = WarningIconPath,
                    IconSize = 24,
                    HorizontalAlignment = HorizontalContentAlignment.Center,
                    VerticalAlignment = VerticalContentAlignment.Center
                }
            },
            new()
            {
                Id = "title",
                Type = ComponentType.Text,
                Column = 1,
                Row = 0,
                DataBinding = "Popup.Title",
                Style = new ComponentStyleOverrides
                {
                    FontSize = 58,
                    FontWeight = 700,
                    HorizontalAlignment = HorizontalContentAlignment.Center,
                    VerticalAlignment = VerticalContentAlignment.Center
                }
            },
            new()
            {
                Id = "icon-right",
                Type = ComponentType.Icon,
                Column = 2,
                Row = 0,
                IconBinding = "Popup.IconPath",
                Style = new ComponentStyleOverrides
                {
                    AccentColor = ArgbColors.White,
                    IconPathOverride = WarningIconPath,
                    IconSize = 24,
                    HorizontalAlignment = HorizontalContentAlignment.Center,
                    VerticalAlignment = VerticalContentAlignment.Center
                }
            }
        ]
    };
}
