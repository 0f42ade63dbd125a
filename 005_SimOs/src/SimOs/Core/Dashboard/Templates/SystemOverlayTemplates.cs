/*
 * Defines the built-in overlay component templates. Each is a ComponentTemplate marked IsSystem
 * with a "system:overlay-" id, a grid, and a list of positioned components bound to Overlay
 * properties. GetAll constructs all three templates anew on each call, and GetById searches that
 * freshly built list, so every call returns newly constructed template objects. The three layouts
 * are a value card with increment and decrement buttons, a bite point panel with a clutch position
 * bar, and a two-line clutch mode display.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Templates;

/// <summary>
/// Built-in generic component bundles for overlays.
/// </summary>
public static class SystemOverlayTemplates
{
    /// <summary>
    /// The order here is the order callers see. A new template must be added to this list for
    /// GetById to find it.
    /// </summary>
    public static IReadOnlyList<ComponentTemplate> GetAll()
    {
        return new List<ComponentTemplate>
        {
            SimpleValue(),
            BitePoint(),
            ClutchMode(),
        };
    }

    /// <summary>
    /// Compares TemplateId with case-sensitive ordinal string equality and returns the first match,
    /// or null when nothing matches. Each lookup builds every template, so asking for
    /// "system:overlay-clutch-mode" constructs SimpleValue and BitePoint before reaching it.
    /// </summary>
    public static ComponentTemplate? GetById(string templateId)
    {
        foreach (var t in GetAll())
            if (t.TemplateId == templateId) return t;
        return null;
    }

    /// <summary>
    /// The seven column widths sum to 1.0, with 0.0855, 0.075 and 0.054 on each side mirrored
    /// around the 0.571 center column, where the card, value and title stack. The arrows sit in
    /// columns 1 and 5, and each button spans three columns (0 to 2, or 4 to 6), so one touch
    /// target covers 0.2145 of the width, wider than the arrow column alone.
    /// </summary>
    public static ComponentTemplate SimpleValue()
    {
        return new ComponentTemplate
        {
            TemplateId = "system:overlay-simple-value",
            Name = "Simple Value Overlay",
            Target = TemplateTarget.Overlay,
            IsSystem = true,
            Description = "Value card flanked by adjustment arrows on an occluding backdrop.",
            Grid = new DashboardGridDefinition
            {
                Columns = 7, Rows = 1, Padding = 0, CellGap = 0,
                ColumnWidths = new List<double> { 0.0855, 0.075, 0.054, 0.571, 0.054, 0.075, 0.0855 },
            },
            Components = new List<ComponentDefinition>
            {
                new()
                {
                    // The card Shape draws the red rounded panel and sets no ZIndex, and the value
                    // and title use ZIndex 1 to sit above it. The value reserves 58 at the bottom
                    // and otherwise fills its cell through FontSizeMode.FillCell. The title aligns
                    // to the cell end with a bottom margin of 30, so it falls in that reserved
                    // strip. Both buttons also take ZIndex 1 with a fully transparent background
                    // and no border, so they catch presses over the arrow icons while the icons
                    // stay visible. Each changes Overlay.CurrentValue by StepValue 1.
                    Id = "card", Type = ComponentType.Shape,
                    Column = 3, Row = 0,
                    Style = new ComponentStyleOverrides
                    {
                        AccentColor = ArgbColor.FromRgb(0xF0, 0x23, 0x3F),
                        CornerRadius = 24,
                    },
                },
                new()
                {
                    Id = "value", Type = ComponentType.Text,
                    Column = 3, Row = 0, ZIndex = 1,
                    FormatTemplate = "{Overlay.Value}",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 120, FontWeight = 700,
                        FontSizeMode = FontSizeMode.FillCell,
                        TabularNums = true,
                        TextColor = ArgbColors.White,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Center,
                        MarginLeft = 20, MarginRight = 20, MarginTop = 16, MarginBottom = 58,
                    },
                },
                new()
                {
                    Id = "title", Type = ComponentType.Text,
                    Column = 3, Row = 0, ZIndex = 1,
                    DataBinding = "Overlay.Title",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 26, FontWeight = 600,
                        IsLabel = true,
                        TextColor = ArgbColors.White,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End,
                        MarginBottom = 30,
                    },
                },
                new()
                {
                    // Left triangle arrow: vertices (16,4), (4,12), (16,20)
                    Id = "arrow-left", Type = ComponentType.Icon,
                    Column = 1, Row = 0,
                    IconPath = "M16 4 L4 12 L16 20 Z",
                    Style = new ComponentStyleOverrides
                    {
                        AccentColor = ArgbColor.FromRgb(58, 58, 62),
                        IconSize = 30,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Center,
                    },
                },
                new()
                {
                    // Transparent button spanning the left arrow and its surrounding columns.
                    Id = "decrement", Type = ComponentType.Button,
                    Column = 0, Row = 0,
                    ColumnSpan = 3, ZIndex = 1,
                    ButtonLabel = string.Empty,
                    ButtonAction = ButtonAction.Decrement,
                    TargetBinding = "Overlay.CurrentValue",
                    StepValue = 1,
                    Style = new ComponentStyleOverrides
                    {
                        BackgroundColor = ArgbColor.FromArgb(0, 0, 0, 0),
                        BorderThickness = 0,
                        CornerRadius = 4,
                    },
                },
                new()
                {
                    // Right triangle arrow: vertices (8,4), (20,12), (8,20)
                    Id = "arrow-right", Type = ComponentType.Icon,
                    Column = 5, Row = 0,
                    IconPath = "M8 4 L20 12 L8 20 Z",
                    Style = new ComponentStyleOverrides
                    {
                        AccentColor = ArgbColor.FromRgb(58, 58, 62),
                        IconSize = 30,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Center,
                    },
                },
                new()
                {
                    Id = "increment", Type = ComponentType.Button,
                    Column = 4, Row = 0,
                    ColumnSpan = 3, ZIndex = 1,
                    ButtonLabel = string.Empty,
                    ButtonAction = ButtonAction.Increment,
                    TargetBinding = "Overlay.CurrentValue",
                    StepValue = 1,
                    Style = new ComponentStyleOverrides
                    {
                        BackgroundColor = ArgbColor.FromArgb(0, 0, 0, 0),
                        BorderThickness = 0,
                        CornerRadius = 4,
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds a compact panel showing the clutch mode, the bite point, and the live clutch position
    /// against the bite point.
    /// </summary>
    public static ComponentTemplate BitePoint()
    {
        // The grid has two columns and seven rows, with row weights 1, 0.3, 0.8, 1, 0.8, 1 and 1.5
        // summing to 6.4. Row 0 pairs the brand text with the overlay title, and the thin 0.3 row
        // holds the separator. Then come label and value pairs for clutch mode and bite point, and
        // the heaviest 1.5 row holds the bar. The bar's MinBinding and MaxBinding are the
        // constants "0" and "100", not Overlay paths. Its fill follows
        // Overlay.CurrentClutchPosition and its marker follows Overlay.BitePoint.
        return new ComponentTemplate
        {
            TemplateId = "system:overlay-bite-point",
            Name = "Bite Point Overlay",
            Target = TemplateTarget.Overlay,
            IsSystem = true,
            Description = "Clutch mode, bite point value, and clutch position bar with marker.",
            Grid = new DashboardGridDefinition
            {
                Columns = 2, Rows = 7, Padding = 8, CellGap = 2,
                RowHeights = new List<double> { 1, 0.3, 0.8, 1, 0.8, 1, 1.5 },
            },
            Components = new List<ComponentDefinition>
            {
                new()
                {
                    // Every row below this one spans both columns through ColumnSpan 2. The labels
                    // align to the cell end so they sit directly above their values.
                    // bitepoint-value and the bar's marker label both format Overlay.BitePoint
                    // with "0.0", so a bite point of 42.37 reads 42.4 in both places.
                    Id = "brand", Type = ComponentType.Text,
                    Column = 0, Row = 0,
                    StaticText = "simOS",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14, FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Start,
                    },
                },
                new()
                {
                    Id = "subtitle", Type = ComponentType.Text,
                    Column = 1, Row = 0,
                    DataBinding = "Overlay.Title",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10, FontWeight = 600,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.End,
                    },
                },
                new()
                {
                    Id = "separator", Type = ComponentType.Separator,
                    Column = 0, Row = 1,
                    ColumnSpan = 2,
                },
                new()
                {
                    Id = "clutch-mode-label", Type = ComponentType.Text,
                    Column = 0, Row = 2,
                    ColumnSpan = 2,
                    StaticText = "CLUTCH MODE",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10, FontWeight = 600,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Start,
                        VerticalAlignment = VerticalContentAlignment.End,
                    },
                },
                new()
                {
                    Id = "clutch-mode-value", Type = ComponentType.Text,
                    Column = 0, Row = 3,
                    ColumnSpan = 2,
                    DataBinding = "Overlay.ClutchMode",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 16, FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Start,
                    },
                },
                new()
                {
                    Id = "bitepoint-label", Type = ComponentType.Text,
                    Column = 0, Row = 4,
                    ColumnSpan = 2,
                    StaticText = "BITEPOINT",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10, FontWeight = 600,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Start,
                        VerticalAlignment = VerticalContentAlignment.End,
                    },
                },
                new()
                {
                    Id = "bitepoint-value", Type = ComponentType.Text,
                    Column = 0, Row = 5,
                    ColumnSpan = 2,
                    DataBinding = "Overlay.BitePoint",
                    FormatString = "0.0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 16, FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Start,
                    },
                },
                new()
                {
                    Id = "clutch-bar", Type = ComponentType.Bar,
                    Column = 0, Row = 6,
                    ColumnSpan = 2,
                    MinBinding = "0",
                    MaxBinding = "100",
                    ValueBinding = "Overlay.CurrentClutchPosition",
                    MarkerBinding = "Overlay.BitePoint",
                    ShowMarkerLabel = true,
                    FormatString = "0.0",
                    Style = new ComponentStyleOverrides
                    {
                        BarHeight = 20,
                        BarCornerRadius = 4,
                    },
                },
            },
        };
    }

    /// <summary>
    /// A single column with two rows and no RowHeights, so neither row gets an explicit weight.
    /// Both components leave Column unset and rely on its default to land in the one column. The
    /// value shows the same Overlay.ClutchMode binding the bite point overlay shows left-aligned,
    /// here centered under a static header.
    /// </summary>
    public static ComponentTemplate ClutchMode()
    {
        return new ComponentTemplate
        {
            TemplateId = "system:overlay-clutch-mode",
            Name = "Clutch Mode Overlay",
            Target = TemplateTarget.Overlay,
            IsSystem = true,
            Description = "Clutch mode name displayed below a header label.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1, Rows = 2, Padding = 12, CellGap = 4,
            },
            Components = new List<ComponentDefinition>
            {
                new()
                {
                    Id = "header", Type = ComponentType.Text,
                    Row = 0,
                    StaticText = "CLUTCH MODE",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 11, FontWeight = 600,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                    },
                },
                new()
                {
                    Id = "mode-value", Type = ComponentType.Text,
                    Row = 1,
                    DataBinding = "Overlay.ClutchMode",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 18, FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                    },
                },
            },
        };
    }
}
