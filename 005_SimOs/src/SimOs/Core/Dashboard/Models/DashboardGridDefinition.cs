using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Grid definition value object.
/// Immutable snapshot of grid geometry.
/// </summary>
public sealed record DashboardGridDefinition
{
    /// <summary>Number of columns.</summary>
    public required int Columns { get; init; }

    /// <summary>Number of rows.</summary>
    public required int Rows { get; init; }

    /// <summary>Default padding in pixels.</summary>
    public int Padding { get; init; } = 4;

    /// <summary>Optional top padding override.</summary>
    public int? PaddingTop { get; init; }

    /// <summary>Optional bottom padding override.</summary>
    public int? PaddingBottom { get; init; }

    /// <summary>Optional left padding override.</summary>
    public int? PaddingLeft { get; init; }

    /// <summary>Optional right padding override.</summary>
    public int? PaddingRight { get; init; }

    /// <summary>Gap between cells in pixels.</summary>
    public int CellGap { get; init; } = 2;

    /// <summary>Column widths in pixels.</summary>
    public IReadOnlyList<double> ColumnWidths { get; init; }

    /// <summary>Row heights in pixels.</summary>
    public IReadOnlyList<double> RowHeights { get; init; }

    /// <summary>Enhanced column definitions.</summary>
    public IReadOnlyList<GridTrackDefinition> ColumnDefinitions { get; init; }

    /// <summary>Enhanced row definitions.</summary>
    public IReadOnlyList<GridTrackDefinition> RowDefinitions { get; init; }

    /// <summary>
    /// Default grid layout.
    /// </summary>
    public static DashboardGridDefinition Default => new()
    {
        Columns = 8,
        Rows = 5,
        Padding = 4,
        CellGap = 2
    };

    /// <summary>
    /// Compact variant for testing/minimal dashboards.
    /// </summary>
    public static DashboardGridDefinition Compact => new()
    {
        Columns = 4,
        Rows = 3,
        Padding = 2,
        CellGap = 1
    };
}
