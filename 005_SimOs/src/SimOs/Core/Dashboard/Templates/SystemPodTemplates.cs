/*
 * Builds the catalogue of built-in pod layouts as plain ComponentTemplate values, one factory
 * method per layout. GetAll gathers them in a fixed order, and GetById scans that list for an
 * identifier. Each factory describes a grid (column and row counts, plus optional relative sizes)
 * and the components placed in its cells, each with a binding, a format and style overrides.
 * Bindings come in three shapes: dotted telemetry paths, $-prefixed tokens, and brace-wrapped
 * paths inside FormatTemplate text. Three layouts also carry DefaultRules that restyle colors when
 * telemetry crosses thresholds. No state is shared, and every call builds fresh objects.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Templates;

/// <summary>
/// System-provided pod templates bundled with SimOS.
/// These give users a working starting point covering all major pod layout patterns.
/// </summary>
public static class SystemPodTemplates
{
    /// <summary>Gets all available system templates.</summary>
    public static IReadOnlyList<ComponentTemplate> GetAll()
    {
        // Each entry calls a factory, so every GetAll call allocates 23 new templates with their
        // grids, components and rules. Callers can change what they receive without touching later
        // results. This order is the order consumers see, with Empty placed last. A new factory
        // reaches GetAll and GetById only once it is added here. Its TemplateId must differ from
        // the others, or GetById returns whichever duplicate comes first.
        return
        [
            SingleValue(),
            DualValue(),
            GearIndicator(),
            GearWithSpeed(),
            RpmBar(),
            DeltaDisplay(),
            LapTimesStack(),
            MultiValueGrid(),
            SpeedDisplay(),
            PositionDisplay(),
            GapDisplay(),
            SessionTimer(),
            LapCounter(),
            VerticalBars(),
            FuelGauge(),
            TireTemps(),
            IncidentCounter(),
            BrakeBiasDisplay(),
            TractionControlDisplay(),
            AbsDisplay(),
            EngineMapDisplay(),
            FlagDisplay(),
            Empty()
        ];
    }

    /// <summary>Gets a system template by its template ID, or null if not found.</summary>
    public static ComponentTemplate? GetById(string templateId)
    {
        // Rebuilds the full list on every lookup and then compares entries one by one. With 23
        // entries this is cheap, and it also means each lookup hands back a newly built instance
        // rather than a shared one.
        foreach (var template in GetAll())
        {
            // String == is ordinal and case-sensitive, so "system:abs" matches but "System:ABS" or
            // an ID with a trailing space does not. A null templateId equals none of the literal
            // IDs, so the loop runs out and null is returned.
            if (template.TemplateId == templateId)
            {
                // All 23 TemplateIds in the list are distinct, so the first match is also the only
                // match.
                return template;
            }
        }

        // Reached for unknown, misspelled or null IDs, so callers must check for null instead of
        // expecting an exception.
        return null;
    }

    /// <summary>
    /// Single Value: Displays a label, value, and unit in a vertical stack.
    /// Use for speed, RPM, fuel, temperature, or any single data point.
    /// </summary>
    public static ComponentTemplate SingleValue()
    {
        // Stacks three rows: label, value and unit. The RowHeights 0.30, 1.0 and 0.15 do not add
        // to 1, so they act as relative sizes. The value row is about 3.3 times the label row and
        // about 6.7 times the unit row. The label aligns to the bottom of its row (End) and the
        // unit to the top of its row (Start), so both hug the value row between them.
        return new ComponentTemplate
        {
            TemplateId = "system:single-value",
            Name = "Single Value",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.Speed",
            Description = "Displays a label, value, and unit in a vertical stack.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 3,
                RowHeights = [0.30, 1.0, 0.15]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // Component Ids only need to be unique within one template; "label" and
                    // "value" recur in many templates below. The value cell uses
                    // FontSizeMode.FillCell instead of a fixed FontSize, and its 8-unit side
                    // margins keep long values off the pod edges. The global:: prefix on
                    // ComponentType keeps the reference unambiguous even if another imported
                    // namespace declares a type with the same name.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    DataBinding = "$Label",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        MarginLeft = 8,
                        MarginRight = 8,
                        MarginTop = 2,
                        MarginBottom = 2
                    }
                },
                new ComponentDefinition
                {
                    Id = "unit",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 2,
                    DataBinding = "$Unit",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Start
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Dual Value: Displays two values side by side with labels.
    /// </summary>
    public static ComponentTemplate DualValue()
    {
        // Lays out two columns by two rows, with labels on row 0 and values on row 1; the 0.30 to
        // 1.0 row sizes are shared by both columns. Only the left column is bound, to $Label and
        // $PrimaryValue. The right column holds the static text "--" in both its label and value
        // cells, so it shows dashes until those components are given bindings.
        return new ComponentTemplate
        {
            TemplateId = "system:dual-value",
            Name = "Dual Value",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.Speed",
            Description = "Displays two values side by side with labels.",
            Grid = new DashboardGridDefinition
            {
                Columns = 2,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The values use a fixed FontSize of 18 rather than FillCell, so both halves
                    // are set to the same size whatever digits each shows. TabularNums keeps
                    // digits at even widths, so a changing number does not shift sideways.
                    Id = "label-1",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 0,
                    DataBinding = "$Label",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value-1",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 18,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "label-2",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 0,
                    StaticText = "--",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value-2",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 1,
                    StaticText = "--",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 18,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Gear Indicator: Large centered gear number.
    /// </summary>
    public static ComponentTemplate GearIndicator()
    {
        // Uses the smallest layout: a single 1x1 cell with no RowHeights. That cell binds the
        // $PrimaryValue token rather than a fixed path and sets no FormatString. The gear cell in
        // GearWithSpeed differs on both counts, naming Telemetry.Gear with the "GEAR" format.
        return new ComponentTemplate
        {
            TemplateId = "system:gear-indicator",
            Name = "Gear Indicator",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.Gear",
            Description = "Large centered gear number display.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 1
            },
            Components =
            [
                new ComponentDefinition
                {
                    // FillCell with no margins lets the gear character take the whole cell. No
                    // VerticalAlignment is given, so vertical placement is left to the renderer's
                    // default.
                    Id = "gear",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Gear + Speed: Large gear indicator with speed displayed below.
    /// </summary>
    public static ComponentTemplate GearWithSpeed()
    {
        // RowHeights 0.88 and 0.12 sum to 1, giving the gear row about seven times the height of
        // the speed row (0.88 / 0.12 ≈ 7.3). Both rows use FillCell, so each text is tied to a
        // very different cell height. ShowUnit is set only on the speed cell.
        return new ComponentTemplate
        {
            TemplateId = "system:gear-with-speed",
            Name = "Gear + Speed",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.Gear",
            Description = "Large gear indicator with speed displayed below.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.88, 0.12]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // This template binds Telemetry.Gear and Telemetry.Speed directly instead of
                    // using $PrimaryValue. So changing the primary binding on a placed pod leaves
                    // both cells on their fixed sources. The gear cell uses the gear format (R, N, 1...);
                    // the speed cell's "0" format rounds to a whole number, so a speed of 123.6 shows as 124.
                    Id = "gear",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    DataBinding = "Telemetry.Gear",
                    FormatString = "GEAR",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "speed",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "Telemetry.Speed",
                    FormatString = "0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        ShowUnit = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// RPM Bar: RPM value with a horizontal progress bar.
    /// </summary>
    public static ComponentTemplate RpmBar()
    {
        // Pairs a rounded RPM readout with a Bar component in a second row sized 0.4 against 1.0.
        // The text and the bar both bind Telemetry.Rpm directly, not $PrimaryValue, so they always
        // read the same source. The "0" format drops the decimals, so 6543.7 shows as 6544.
        return new ComponentTemplate
        {
            TemplateId = "system:rpm-bar",
            Name = "RPM Bar",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.Rpm",
            Description = "RPM value with a horizontal progress bar.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [1.0, 0.4]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The bar's bounds are MinBinding "0" and MaxBinding "Telemetry.MaxRpm", so
                    // the same kind of property holds either a numeric literal or a telemetry
                    // path. With Rpm at 6000 and MaxRpm at 8000, the value sits at 6000 / 8000 =
                    // 0.75 of the range. The ThemeColorTokens entry maps BarBackgroundColor to the
                    // @raised-background token rather than to a literal color.
                    Id = "rpm-text",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    DataBinding = "Telemetry.Rpm",
                    FormatString = "0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        MarginLeft = 10,
                        MarginRight = 10,
                        MarginTop = 2,
                        MarginBottom = 2
                    }
                },
                new ComponentDefinition
                {
                    Id = "rpm-bar",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Bar,
                    Row = 1,
                    MinBinding = "0",
                    MaxBinding = "Telemetry.MaxRpm",
                    ValueBinding = "Telemetry.Rpm",
                    Style = new ComponentStyleOverrides
                    {
                        BarCornerRadius = 6,
                        BarHeight = 14,
                        ThemeColorTokens = new Dictionary<string, string> { ["BarBackgroundColor"] = "@raised-background" }
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Delta Display: Shows delta to best with color-coded positive/negative.
    /// </summary>
    public static ComponentTemplate DeltaDisplay()
    {
        // Uses the same label-over-value shape as SingleValue without the unit row: $Label on top,
        // and $PrimaryValue below filling its cell. This template carries no DefaultRules.
        return new ComponentTemplate
        {
            TemplateId = "system:delta-display",
            Name = "Delta Display",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.DeltaToBest",
            Description = "Shows delta time with color-coded positive/negative.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The label sits at the bottom of its 0.30 row (End alignment), so it reads
                    // close to the number. The value has an 8-unit bottom margin and no top
                    // margin, which takes space from the lower edge of its cell and not the upper.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    DataBinding = "$Label",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        MarginLeft = 10,
                        MarginRight = 10,
                        MarginBottom = 8
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Lap Times Stack: Stacked display of estimated, last, and best lap times.
    /// </summary>
    public static ComponentTemplate LapTimesStack()
    {
        // Shows three rows of name-and-time pairs in two columns split 0.35 / 0.65, with a grid
        // Padding of 6. No RowHeights are given, so row sizing is left to the grid's default.
        // Every value cell binds a fixed lap-time path and none uses $PrimaryValue, so no
        // component here refers to the DefaultPrimaryBinding of Telemetry.CurrentLapTime.
        return new ComponentTemplate
        {
            TemplateId = "system:lap-times-stack",
            Name = "Lap Times Stack",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.CurrentLapTime",
            Description = "Stacked display of estimated, last, and best lap times.",
            Grid = new DashboardGridDefinition
            {
                Columns = 2,
                Rows = 3,
                ColumnWidths = [0.35, 0.65],
                Padding = 6
            },
            Components =
            [
                new ComponentDefinition
                {
                    // Labels align Start and values align End, so names sit at the left and times
                    // at the right. The time format "m\\:ss\\.fff" is a C# string literal whose
                    // doubled backslashes become single escapes. Read as a .NET TimeSpan custom
                    // format, 83.456 seconds shows as "1:23.456". The m specifier is only the
                    // minutes component, so a span of 1 h 2 min 3.4 s would show "2:03.400" with
                    // the hour dropped.
                    Id = "est-label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 0,
                    StaticText = "EST",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Start
                    }
                },
                new ComponentDefinition
                {
                    Id = "est-value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 0,
                    DataBinding = "Telemetry.EstimatedLapTime",
                    FormatString = "m\\:ss\\.fff",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.End,
                        MarginTop = 3,
                        MarginBottom = 3
                    }
                },
                new ComponentDefinition
                {
                    Id = "last-label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 1,
                    StaticText = "LAST",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Start
                    }
                },
                new ComponentDefinition
                {
                    Id = "last-value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 1,
                    DataBinding = "Telemetry.LastLapTime",
                    FormatString = "m\\:ss\\.fff",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.End,
                        MarginTop = 3,
                        MarginBottom = 3
                    }
                },
                new ComponentDefinition
                {
                    Id = "best-label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 2,
                    StaticText = "BEST",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Start
                    }
                },
                new ComponentDefinition
                {
                    Id = "best-value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 2,
                    DataBinding = "Telemetry.BestLapTime",
                    FormatString = "m\\:ss\\.fff",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.End,
                        MarginTop = 3,
                        MarginBottom = 3
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Multi-Value Grid: Grid of multiple small values.
    /// </summary>
    public static ComponentTemplate MultiValueGrid()
    {
        // Lays out a 2x2 grid with no RowHeights or ColumnWidths. Each cell is bound to its own
        // token, $Binding1 through $Binding4. No cell uses $PrimaryValue or $Label, and there are
        // no label or unit cells, so each cell shows only its value at FontSize 14.
        return new ComponentTemplate
        {
            TemplateId = "system:multi-value-grid",
            Name = "Multi-Value Grid",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.Speed",
            Description = "Grid of multiple small values.",
            Grid = new DashboardGridDefinition
            {
                Columns = 2,
                Rows = 2
            },
            Components =
            [
                new ComponentDefinition
                {
                    // cell-3 sits at column 0, row 1, so the numbering runs across the top row
                    // before moving down. The fixed FontSize, rather than FillCell, sets all four
                    // numbers to the same size whatever their length.
                    Id = "cell-1",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 0,
                    DataBinding = "$Binding1",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "cell-2",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 0,
                    DataBinding = "$Binding2",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "cell-3",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 1,
                    DataBinding = "$Binding3",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "cell-4",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 1,
                    DataBinding = "$Binding4",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Speed Display: Large speed value with unit.
    /// </summary>
    public static ComponentTemplate SpeedDisplay()
    {
        // Binds one cell to the fixed path Telemetry.Speed, which the "0" format rounds (87.4
        // shows as 87), and sets ShowUnit. SingleValue instead gives the unit its own $Unit row.
        return new ComponentTemplate
        {
            TemplateId = "system:speed-display",
            Name = "Speed Display",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.Speed",
            Description = "Large speed value with unit.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 1
            },
            Components =
            [
                new ComponentDefinition
                {
                    // Side margins of 10 units keep the FillCell text off the pod edges. No
                    // vertical margin or alignment is set, so the full cell height is left to the
                    // text.
                    Id = "speed",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    DataBinding = "Telemetry.Speed",
                    FormatString = "0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        TabularNums = true,
                        ShowUnit = true,
                        MarginLeft = 10,
                        MarginRight = 10,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Position Display: Race position with total cars.
    /// </summary>
    public static ComponentTemplate PositionDisplay()
    {
        // Uses the fixed text "POS" as its label, rather than the $Label token used by
        // SingleValue, DeltaDisplay and GapDisplay. Only Telemetry.Position is bound; no second
        // path feeds this template.
        return new ComponentTemplate
        {
            TemplateId = "system:position-display",
            Name = "Position Display",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.Position",
            Description = "Race position with total cars.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // Formats the position with "0", so a whole-number source shows unchanged (3
                    // shows as "3") and any fractional value is rounded to a whole number.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "POS",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "position",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "Telemetry.Position",
                    FormatString = "0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSizeMode = FontSizeMode.FillCell,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        MarginLeft = 10,
                        MarginRight = 10
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Gap Display: Gap to car ahead or behind.
    /// </summary>
    public static ComponentTemplate GapDisplay()
    {
        // Uses both the $Label and $PrimaryValue tokens, like DeltaDisplay. The value, though,
        // uses a fixed FontSize of 18 instead of FillCell. DefaultPrimaryBinding points at
        // Telemetry.GapAhead.
        return new ComponentTemplate
        {
            TemplateId = "system:gap-display",
            Name = "Gap Display",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.GapAhead",
            Description = "Gap to car ahead or behind.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // Neither cell sets a FormatString, unlike the fixed-path templates that round
                    // with "0", so this template adds no numeric pattern to the gap.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    DataBinding = "$Label",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "gap",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 18,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Session Timer: Session time remaining countdown.
    /// </summary>
    public static ComponentTemplate SessionTimer()
    {
        // Places the static label "RACE" over $PrimaryValue, with Telemetry.SessionTimeRemaining
        // as the default binding. Unlike the lap-time cells with their m\\:ss\\.fff pattern, no
        // FormatString is given here, so the timer text carries no template-level format.
        return new ComponentTemplate
        {
            TemplateId = "system:session-timer",
            Name = "Session Timer",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.SessionTimeRemaining",
            Description = "Session time remaining countdown.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The label uses FontSize 10 where SingleValue's uses 12, keeping the 0.30 row
                    // small above a value set at 18.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "RACE",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "time",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 18,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Lap Counter: Current lap number display.
    /// </summary>
    public static ComponentTemplate LapCounter()
    {
        // Shares SessionTimer's structure, a fixed label over $PrimaryValue, but uses "LAP" as the
        // label and a larger FontSize of 24 for the value.
        return new ComponentTemplate
        {
            TemplateId = "system:lap-counter",
            Name = "Lap Counter",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.CurrentLap",
            Description = "Current lap number display.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The label is bottom-aligned (End) in its row, so it sits just above the
                    // number rather than at the top of the pod.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "LAP",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "lap",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 24,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Vertical Bars: Side-by-side vertical bars for brake and throttle.
    /// </summary>
    public static ComponentTemplate VerticalBars()
    {
        // Places two bars side by side under two labels, in rows sized 0.15 and 0.85. The
        // components are listed throttle-first, but placement comes from Column, not list order,
        // so brake is in column 0 on the left and throttle in column 1 on the right. Both bars
        // span 0 to 100: a throttle value of 75 sits three quarters of the way along its range,
        // while a value of 0.75 would sit at only 0.75% of it.
        return new ComponentTemplate
        {
            TemplateId = "system:vertical-bars",
            Name = "Vertical Bars",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.ThrottlePercentage",
            Description = "Side-by-side vertical bars for brake and throttle.",
            Grid = new DashboardGridDefinition
            {
                Columns = 2,
                Rows = 2,
                RowHeights = [0.15, 0.85]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // Each label and its bar are separate components linked only by sharing a
                    // Column index, so moving a bar means changing both Column values. BarHeight
                    // 26 here is nearly twice the RPM bar's 14.
                    Id = "thr-label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 0,
                    StaticText = "THR",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "brk-label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 0,
                    StaticText = "BRK",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "thr-bar",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Bar,
                    Column = 1,
                    Row = 1,
                    MinBinding = "0",
                    MaxBinding = "100",
                    ValueBinding = "Telemetry.ThrottlePercentage",
                    Style = new ComponentStyleOverrides
                    {
                        BarCornerRadius = 6,
                        BarHeight = 26,
                        ThemeColorTokens = new Dictionary<string, string> { ["BarBackgroundColor"] = "@raised-background" }
                    }
                },
                new ComponentDefinition
                {
                    Id = "brk-bar",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Bar,
                    Column = 0,
                    Row = 1,
                    MinBinding = "0",
                    MaxBinding = "100",
                    ValueBinding = "Telemetry.BrakePercentage",
                    Style = new ComponentStyleOverrides
                    {
                        BarCornerRadius = 6,
                        BarHeight = 26,
                        ThemeColorTokens = new Dictionary<string, string> { ["BarBackgroundColor"] = "@raised-background" }
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Fuel Gauge: Fuel level with gauge bar and laps remaining.
    /// </summary>
    public static ComponentTemplate FuelGauge()
    {
        // Lays out four rows, 0.20, 0.50, 0.15 and 0.15, which sum to 1: label, numeric level, bar
        // and a laps-remaining line. The level text and the bar both bind Telemetry.FuelLevel
        // directly. The bar runs from 0 to Telemetry.FuelCapacity, so 30 out of a capacity of 60
        // sits at half the range. The "0.0" format keeps one decimal, so 42.37 shows as "42.4".
        return new ComponentTemplate
        {
            TemplateId = "system:fuel-gauge",
            Name = "Fuel Gauge",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.FuelLevel",
            Description = "Fuel level with gauge bar and laps remaining.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 4,
                RowHeights = [0.20, 0.50, 0.15, 0.15]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The laps line has no DataBinding. Its FormatTemplate wraps the path in
                    // braces inside literal text, giving a value followed by " laps". No
                    // FormatString goes with it, so this template does not set that number's
                    // rounding.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "FUEL",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 12,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "Telemetry.FuelLevel",
                    FormatString = "0.0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 20,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "bar",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Bar,
                    Row = 2,
                    MinBinding = "0",
                    MaxBinding = "Telemetry.FuelCapacity",
                    ValueBinding = "Telemetry.FuelLevel",
                    Style = new ComponentStyleOverrides
                    {
                        BarHeight = 8,
                        BarCornerRadius = 4
                    }
                },
                new ComponentDefinition
                {
                    Id = "laps-remaining",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 3,
                    FormatTemplate = "{Telemetry.FuelLapsRemaining} laps",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 9,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Start
                    }
                }
            ],
            DefaultRules =
            [
                new ConditionalRule
                {
                    // Both rules watch Telemetry.FuelLapsRemaining, set TextColor and use a strict
                    // LessThan. At exactly 3 neither matches, and at 2.0 or exactly 1.5 only the
                    // first (@warning, Priority 1) matches. At 1.0 both match, and they differ
                    // only in Priority and color, so the rule evaluator's handling of Priority
                    // decides whether @danger shows. The rules name no component; which cells they
                    // recolor is settled by the code that applies DefaultRules.
                    Property = "Telemetry.FuelLapsRemaining",
                    Operator = ComparisonOp.LessThan,
                    NumericThreshold = 3,
                    TargetStyleProperty = "TextColor",
                    TargetValue = "@warning",
                    Priority = 1
                },
                new ConditionalRule
                {
                    Property = "Telemetry.FuelLapsRemaining",
                    Operator = ComparisonOp.LessThan,
                    NumericThreshold = 1.5,
                    TargetStyleProperty = "TextColor",
                    TargetValue = "@danger",
                    Priority = 2
                }
            ]
        };
    }

    /// <summary>
    /// Tire Temperatures: Four-corner tire temperature display.
    /// </summary>
    public static ComponentTemplate TireTemps()
    {
        // Uses rows weighted 0.20, 1.0 and 1.0: a thin header and two equal rows of temperatures
        // laid out by corner. Front left and right sit on row 1, rear left and right on row 2.
        // Every temperature cell binds its own fixed path, so no component refers to the
        // DefaultPrimaryBinding of Telemetry.TireTempFrontLeft. The "0" format rounds each
        // reading, so 87.6 shows as 88.
        return new ComponentTemplate
        {
            TemplateId = "system:tire-temps",
            Name = "Tire Temperatures",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.TireTempFrontLeft",
            Description = "Four-corner tire temperature display in a 2x2 grid.",
            Grid = new DashboardGridDefinition
            {
                Columns = 2,
                Rows = 3,
                RowHeights = [0.20, 1.0, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // ColumnSpan 2 stretches the TIRES header across both columns, so no other
                    // component is placed at column 1 of row 0. The Ids fl, fr, rl and rr follow
                    // the corner named in each cell's path.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 0,
                    ColumnSpan = 2,
                    StaticText = "TIRES",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 9,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "fl",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 1,
                    DataBinding = "Telemetry.TireTempFrontLeft",
                    FormatString = "0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "fr",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 1,
                    DataBinding = "Telemetry.TireTempFrontRight",
                    FormatString = "0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "rl",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 0,
                    Row = 2,
                    DataBinding = "Telemetry.TireTempRearLeft",
                    FormatString = "0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "rr",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Column = 1,
                    Row = 2,
                    DataBinding = "Telemetry.TireTempRearRight",
                    FormatString = "0",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 14,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Incident Counter: Incident count with limit indicator.
    /// </summary>
    public static ComponentTemplate IncidentCounter()
    {
        // Stacks a label, a count and a limit line in rows weighted 0.25, 1.0 and 0.20. Neither
        // value cell uses DataBinding; both use FormatTemplate text with brace-wrapped paths. With
        // a count of 5 and a limit of 17, the two lines read "5x" and "/ 17" once the numbers are
        // substituted.
        return new ComponentTemplate
        {
            TemplateId = "system:incident-counter",
            Name = "Incident Counter",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.IncidentCount",
            Description = "Incident count with limit indicator.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 3,
                RowHeights = [0.25, 1.0, 0.20]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The limit line is top-aligned (Start) under the count, mirroring the
                    // bottom-aligned label above it, so all three rows gather around the large
                    // number.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "INC",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    FormatTemplate = "{Telemetry.IncidentCount}x",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 22,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "limit",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 2,
                    FormatTemplate = "/ {Telemetry.IncidentLimit}",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 9,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.Start
                    }
                }
            ],
            DefaultRules =
            [
                new ConditionalRule
                {
                    // GreaterOrEqual thresholds of 4 and 8 split counts into bands. Counts 0 to 3
                    // match nothing, and 4 to 7 match only the @warning rule. At 8 or more both
                    // match, and they then differ only by Priority, 2 against 1. Unlike the fuel
                    // rules, these rise with the value, so the warning is the lower threshold.
                    Property = "Telemetry.IncidentCount",
                    Operator = ComparisonOp.GreaterOrEqual,
                    NumericThreshold = 4,
                    TargetStyleProperty = "TextColor",
                    TargetValue = "@warning",
                    Priority = 1
                },
                new ConditionalRule
                {
                    Property = "Telemetry.IncidentCount",
                    Operator = ComparisonOp.GreaterOrEqual,
                    NumericThreshold = 8,
                    TargetStyleProperty = "TextColor",
                    TargetValue = "@danger",
                    Priority = 2
                }
            ]
        };
    }

    /// <summary>
    /// Brake Bias: Shows brake bias percentage with front/rear indicator.
    /// </summary>
    public static ComponentTemplate BrakeBiasDisplay()
    {
        // Shows one value, Telemetry.BrakeBias, as both a number and a bar, in rows weighted 0.25,
        // 1.0 and 0.30. The "0.0%" format and the bar's 0-to-1 range both treat the bias as a
        // fraction. The "%" specifier multiplies by 100, so 0.563 prints "56.3%" and sits at 56.3%
        // of the bar's range. A source already in percent, such as 56.3, would print "5630.0%" and
        // lie far past the bar's maximum of 1.
        return new ComponentTemplate
        {
            TemplateId = "system:brake-bias",
            Name = "Brake Bias",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.BrakeBias",
            Description = "Brake bias percentage with front/rear bar indicator.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 3,
                RowHeights = [0.25, 1.0, 0.30]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The bar sets only BarHeight and BarCornerRadius, with no ThemeColorTokens
                    // entry. The RPM and pedal bars do set one, mapping their background to
                    // @raised-background.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "BIAS",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "Telemetry.BrakeBias",
                    FormatString = "0.0%",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 20,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                },
                new ComponentDefinition
                {
                    Id = "bar",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Bar,
                    Row = 2,
                    MinBinding = "0",
                    MaxBinding = "1",
                    ValueBinding = "Telemetry.BrakeBias",
                    Style = new ComponentStyleOverrides
                    {
                        BarHeight = 8,
                        BarCornerRadius = 4
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Traction Control: Shows TC level.
    /// </summary>
    public static ComponentTemplate TractionControlDisplay()
    {
        // Places a fixed "TC" label over $PrimaryValue at FontSize 24, with no FormatString.
        // AbsDisplay and EngineMapDisplay follow the same structure and differ only in TemplateId,
        // Name, Description, label text and DefaultPrimaryBinding.
        return new ComponentTemplate
        {
            TemplateId = "system:traction-control",
            Name = "Traction Control",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.TractionControlLevel",
            Description = "Traction control level display.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // Across these three templates, the label cells share the Id "label" and the
                    // value cells share "value". Ids only need to be unique within one template,
                    // so these repeats do not clash.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "TC",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 24,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// ABS: Shows ABS level.
    /// </summary>
    public static ComponentTemplate AbsDisplay()
    {
        // Uses the same layout as TractionControlDisplay, changing only the label text "ABS", the
        // identifiers and the default binding Telemetry.AbsLevel. Its TemplateId has no "-display"
        // suffix, so GetById must be given exactly "system:abs".
        return new ComponentTemplate
        {
            TemplateId = "system:abs",
            Name = "ABS",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.AbsLevel",
            Description = "ABS level display.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The label uses FontSize 10 in the 0.30 row and the value uses FontSize 24 in
                    // the 1.0 row. Both set a fixed FontSize rather than FontSizeMode.FillCell.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "ABS",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 24,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Engine Map: Shows engine map/mode.
    /// </summary>
    public static ComponentTemplate EngineMapDisplay()
    {
        // Repeats the TC/ABS layout a third time, with Telemetry.EngineMap as the default binding.
        // No FormatString is set, so this template adds no rounding or pattern to the map value.
        return new ComponentTemplate
        {
            TemplateId = "system:engine-map",
            Name = "Engine Map",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.EngineMap",
            Description = "Engine map/mode display.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.30, 1.0]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The "MAP" label is static text, bottom-aligned in its row so it sits
                    // directly above the value.
                    Id = "label",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 0,
                    StaticText = "MAP",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        IsLabel = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center,
                        VerticalAlignment = VerticalContentAlignment.End
                    }
                },
                new ComponentDefinition
                {
                    Id = "value",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    DataBinding = "$PrimaryValue",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 24,
                        FontWeight = 700,
                        TabularNums = true,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ]
        };
    }

    /// <summary>
    /// Flag Display: Shows active flag with color coding.
    /// </summary>
    public static ComponentTemplate FlagDisplay()
    {
        // Places a colored shape above a text line, in rows of 0.70 and 0.30. No component has a
        // DataBinding; the display changes only through five DefaultRules, each setting
        // BackgroundColor when its flag value is above 0. DefaultPrimaryBinding is
        // Telemetry.FlagYellow, but the rules read five separate flag paths.
        return new ComponentTemplate
        {
            TemplateId = "system:flag-display",
            Name = "Flag Display",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            DefaultPrimaryBinding = "Telemetry.FlagYellow",
            Description = "Active race flag indicator with color coding.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 2,
                RowHeights = [0.70, 0.30]
            },
            Components =
            [
                new ComponentDefinition
                {
                    // The shape has no binding, an Opacity of 0.3 and a CornerRadius of 4. The
                    // text below is the fixed word "GREEN". The rules change only BackgroundColor
                    // and never text, so that word stays the same whichever flag is active.
                    Id = "flag-shape",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Shape,
                    Row = 0,
                    Style = new ComponentStyleOverrides
                    {
                        CornerRadius = 4,
                        Opacity = 0.3
                    }
                },
                new ComponentDefinition
                {
                    Id = "flag-text",
                    Type = global::SimOs.Core.Dashboard.Components.ComponentType.Text,
                    Row = 1,
                    StaticText = "GREEN",
                    Style = new ComponentStyleOverrides
                    {
                        FontSize = 10,
                        FontWeight = 700,
                        HorizontalAlignment = HorizontalContentAlignment.Center
                    }
                }
            ],
            DefaultRules =
            [
                new ConditionalRule
                {
                    // Each threshold is 0 with GreaterThan, so 0 means off and any positive value
                    // means on. Priorities rank red 5, checkered 4, black 3, yellow 2 and blue 1,
                    // but the rules are listed out of that order, so changing one means checking
                    // all five. If yellow and blue are both set, both rules match and their
                    // Priorities of 2 and 1 decide between them. Red and yellow use the @danger
                    // and @warning tokens; blue, checkered and black use literal hex colors rather
                    // than @-prefixed tokens.
                    Property = "Telemetry.FlagYellow",
                    Operator = ComparisonOp.GreaterThan,
                    NumericThreshold = 0,
                    TargetStyleProperty = "BackgroundColor",
                    TargetValue = "@warning",
                    Priority = 2
                },
                new ConditionalRule
                {
                    Property = "Telemetry.FlagRed",
                    Operator = ComparisonOp.GreaterThan,
                    NumericThreshold = 0,
                    TargetStyleProperty = "BackgroundColor",
                    TargetValue = "@danger",
                    Priority = 5
                },
                new ConditionalRule
                {
                    Property = "Telemetry.FlagBlue",
                    Operator = ComparisonOp.GreaterThan,
                    NumericThreshold = 0,
                    TargetStyleProperty = "BackgroundColor",
                    TargetValue = "#0066FF",
                    Priority = 1
                },
                new ConditionalRule
                {
                    Property = "Telemetry.FlagCheckered",
                    Operator = ComparisonOp.GreaterThan,
                    NumericThreshold = 0,
                    TargetStyleProperty = "BackgroundColor",
                    TargetValue = "#FFFFFF",
                    Priority = 4
                },
                new ConditionalRule
                {
                    Property = "Telemetry.FlagBlack",
                    Operator = ComparisonOp.GreaterThan,
                    NumericThreshold = 0,
                    TargetStyleProperty = "BackgroundColor",
                    TargetValue = "#222222",
                    Priority = 3
                }
            ]
        };
    }

    /// <summary>
    /// Empty: An empty pod placeholder.
    /// </summary>
    public static ComponentTemplate Empty()
    {
        // Is the only template without a DefaultPrimaryBinding and the only one with an empty
        // Components list, leaving a 1x1 grid with nothing in it. Code that reads
        // DefaultPrimaryBinding from any template must cope with it being unset here.
        return new ComponentTemplate
        {
            TemplateId = "system:empty",
            Name = "Empty",
            Target = TemplateTarget.Pod,
            IsSystem = true,
            Description = "An empty pod placeholder.",
            Grid = new DashboardGridDefinition
            {
                Columns = 1,
                Rows = 1
            },
            Components = []
        };
    }
}
