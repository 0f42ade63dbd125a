/*
 * Builds layout definitions for the same seven overlay types as BuiltInOverlayDefinitions, each a
 * grid with elements placed in its cells, and marks the whole class obsolete. Sizes differ between
 * the two classes: the simple-value layout here is 200×100, against 800×270 there. GetDefault
 * returns instances held in a dictionary that is filled once when the type initializes, while
 * GetAllDefaults builds new instances on every call. Objects from the two methods are therefore
 * never the same instances, even for the same type.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;

namespace SimOs.Core.Dashboard.Templates;

/// <summary>
/// Provides default layout definitions for built-in overlay types.
/// </summary>
[Obsolete("Use BuiltInOverlayDefinitions instead. This class will be removed in a future release.")]
public static class BuiltInOverlayLayouts
{
    /// <summary>
    /// Filled once in type initialization. For these seven keys, GetDefault hands the same stored
    /// instance to every caller.
    /// </summary>
    private static readonly Dictionary<OverlayType, OverlayLayoutDefinition> Defaults = new()
    {
        [OverlayType.LedBrightness] = CreateSimpleValueDefault(OverlayType.LedBrightness),
        [OverlayType.TractionControl] = CreateSimpleValueDefault(OverlayType.TractionControl),
        [OverlayType.Abs] = CreateSimpleValueDefault(OverlayType.Abs),
        [OverlayType.EngineMap] = CreateSimpleValueDefault(OverlayType.EngineMap),
        [OverlayType.BrakeBias] = CreateSimpleValueDefault(OverlayType.BrakeBias),
        [OverlayType.BitePoint] = CreateBitePointDefault(),
        [OverlayType.ClutchMode] = CreateClutchModeDefault()
    };

    public static OverlayLayoutDefinition GetDefault(OverlayType overlayType)
    {
        // Never returns null. Any OverlayType that is not a key here gets a newly built
        // simple-value layout, whose id is "default-simple-value-" followed by the enum member
        // name.
        return Defaults.TryGetValue(overlayType, out var layout)
            ? layout
            : CreateSimpleValueDefault(overlayType);
    }

    /// <summary>
    /// Lists the types in the same order as the dictionary but builds each layout anew, so these
    /// objects are not the ones GetDefault returns.
    /// </summary>
    public static IReadOnlyList<OverlayLayoutDefinition> GetAllDefaults()
    {
        return
        [
            CreateSimpleValueDefault(OverlayType.LedBrightness),
            CreateSimpleValueDefault(OverlayType.TractionControl),
            CreateSimpleValueDefault(OverlayType.Abs),
            CreateSimpleValueDefault(OverlayType.EngineMap),
            CreateSimpleValueDefault(OverlayType.BrakeBias),
            CreateBitePointDefault(),
            CreateClutchModeDefault()
        ];
    }

    private static OverlayLayoutDefinition CreateSimpleValueDefault(OverlayType overlayType)
    {
        // The id interpolates the enum name, so OverlayType.Abs gives "default-simple-value-Abs".
        // The 1×3 grid stacks title, value and bar, one per row, each in column 0.
        return new OverlayLayoutDefinition
        {
            Id = $"default-simple-value-{overlayType}",
            OverlayType = overlayType,
            Width = 200,
            Height = 100,
            Anchor = OverlayAnchor.Center,
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 3,
                Padding = 12,
                CellGap = 4
            },
            Elements =
            [
                new OverlayElementDefinition
                {
                    // The title binds to "Title". The value row uses a FormatTemplate naming
                    // {Value} and {Unit} instead of a single DataBinding. The bar names the
                    // properties MinValue, MaxValue and CurrentValue for its range and fill.
                    ElementId = "title",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 0,
                    DataBinding = "Title",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 11,
                        FontWeight = 400,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "value",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 1,
                    FormatTemplate = "{Value} {Unit}",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 18,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "bar",
                    Type = OverlayElementType.Bar,
                    Column = 0,
                    Row = 2,
                    MinBinding = "MinValue",
                    MaxBinding = "MaxValue",
                    ValueBinding = "CurrentValue",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        BarHeight = 12,
                        BarCornerRadius = 4
                    }
                }
            ]
        };
    }

    private static OverlayLayoutDefinition CreateBitePointDefault()
    {
        // A 780×460 layout on a 2×7 grid. RowHeights has one entry per row, with the separator row
        // smallest at 0.3 and the clutch bar row largest at 1.5. The layout shows the clutch mode
        // as well as the bite point.
        return new OverlayLayoutDefinition
        {
            Id = "default-bite-point",
            OverlayType = OverlayType.BitePoint,
            Width = 780,
            Height = 460,
            Anchor = OverlayAnchor.Center,
            Grid = new DashboardGridDefinition
            {
                Columns = 2,
                Rows = 7,
                Padding = 8,
                CellGap = 2,
                RowHeights = [1, 0.3, 0.8, 1, 0.8, 1, 1.5]
            },
            Elements =
            [
                new OverlayElementDefinition
                {
                    // Brand and subtitle share row 0, split into columns 0 and 1 with start and
                    // end alignment. Rows 1 to 6 each use ColumnSpan = 2 to cross both columns.
                    // The two label rows align to their bottom edge so they sit directly above
                    // their values in the next row. Unlike the simple-value bar, the clutch bar
                    // sets MinBinding and MaxBinding to the literal strings "0" and "100". It puts
                    // a labeled marker at BitePoint, using the same "0.0" format as the bite point
                    // text.
                    ElementId = "brand",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 0,
                    StaticText = "simOS",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Start
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "subtitle",
                    Type = OverlayElementType.Text,
                    Column = 1,
                    Row = 0,
                    DataBinding = "Title",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 10,
                        FontWeight = 400,
                        HorizontalAlignment = HorizontalContentAlignment.End
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "separator",
                    Type = OverlayElementType.Separator,
                    Column = 0,
                    Row = 1,
                    ColumnSpan = 2
                },
                new OverlayElementDefinition
                {
                    ElementId = "clutch-mode-label",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 2,
                    ColumnSpan = 2,
                    StaticText = "CLUTCH MODE",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 10,
                        FontWeight = 400,
                        HorizontalAlignment = HorizontalContentAlignment.Start,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "clutch-mode-value",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 3,
                    ColumnSpan = 2,
                    DataBinding = "ClutchMode",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 16,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Start
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "bitepoint-label",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 4,
                    ColumnSpan = 2,
                    StaticText = "BITEPOINT",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 10,
                        FontWeight = 400,
                        HorizontalAlignment = HorizontalContentAlignment.Start,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "bitepoint-value",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 5,
                    ColumnSpan = 2,
                    DataBinding = "BitePoint",
                    FormatString = "0.0",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 16,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Start
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "clutch-bar",
                    Type = OverlayElementType.Bar,
                    Column = 0,
                    Row = 6,
                    ColumnSpan = 2,
                    MinBinding = "0",
                    MaxBinding = "100",
                    ValueBinding = "CurrentClutchPosition",
                    MarkerBinding = "BitePoint",
                    ShowMarkerLabel = true,
                    FormatString = "0.0",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        BarHeight = 20,
                        BarCornerRadius = 4
                    }
                }
            ]
        };
    }

    private static OverlayLayoutDefinition CreateClutchModeDefault()
    {
        // A 240×80 layout on a 1×2 grid: a static header in row 0 over the bound clutch mode value
        // in row 1, both centered.
        return new OverlayLayoutDefinition
        {
            Id = "default-clutch-mode",
            OverlayType = OverlayType.ClutchMode,
            Width = 240,
            Height = 80,
            Anchor = OverlayAnchor.Center,
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                Padding = 12,
                CellGap = 4
            },
            Elements =
            [
                new OverlayElementDefinition
                {
                    // The header is fixed text with no binding. Only the mode-value element reads
                    // data, through the "ClutchMode" binding.
                    ElementId = "header",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 0,
                    StaticText = "CLUTCH MODE",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 11,
                        FontWeight = 400,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new OverlayElementDefinition
                {
                    ElementId = "mode-value",
                    Type = OverlayElementType.Text,
                    Column = 0,
                    Row = 1,
                    DataBinding = "ClutchMode",
                    StyleOverrides = new OverlayElementStyleOverrides
                    {
                        FontSize = 18,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }
}
