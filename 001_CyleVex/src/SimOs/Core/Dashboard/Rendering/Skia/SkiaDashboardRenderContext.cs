using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Provides rendering context for layer renderers including current time,
/// frame delta, dashboard layout, resolved theme, and the pod cycle state snapshot.
/// </summary>
public sealed class SkiaDashboardRenderContext
{
    private SKSize _cachedDisplaySize;
    private DashboardLayout? _cachedLayout;
    private DashboardGridDefinition? _cachedGrid;
    private float[]? _cachedColumnWidths;
    private float[]? _cachedRowHeights;
    private double[]? _numericSnapshotBuffer;
    private string?[]? _stringSnapshotBuffer;

    /// <summary>
    /// Gets or sets the dashboard layout being rendered.
    /// </summary>
    public DashboardLayout? Layout { get; set; }

    /// <summary>
    /// Gets or sets the resolved visual theme used by layer renderers.
    /// </summary>
    public DashboardTheme Theme { get; set; }

    /// <summary>
    /// Gets or sets the current display size in pixels.
    /// </summary>
    public SKSize DisplaySize { get; set; }

    /// <summary>
    /// Gets or sets the elapsed time since the last rendered frame.
    /// </summary>
    public TimeSpan FrameDelta { get; set; }

    /// <summary>
    /// Gets or sets the current simulation time.
    /// </summary>
    public TimeSpan CurrentTime { get; set; }

    /// <summary>
    /// Gets or sets the index of the currently active screen.
    /// </summary>
    public int ActiveScreenIndex { get; set; }

    /// <summary>
    /// Gets the grid for the active screen, falling back to the layout-wide grid when the
    /// layout has no multi-screen definitions.
    /// </summary>
    public DashboardGridDefinition ActiveGrid
    {
        get
        {
            // Layout is not null-checked here; callers must set a layout before reading the grid.
            var screens = Layout.Screens;
            if (screens is null || screens.Count <= 0)
                return Layout.Grid;
            // An out-of-range or negative screen index is clamped to the nearest screen instead of
            // throwing; for example index 5 with 3 screens uses screen 2.
            int activeIndex = Math.Clamp(ActiveScreenIndex, 0, screens.Count - 1);
            // A screen without its own grid inherits the layout-wide grid.
            return screens[activeIndex].Grid ?? Layout.Grid;
        }
    }

    /// <summary>
    /// Gets or sets the current telemetry values indexed by normalized telemetry key.
    /// </summary>
    public double[]? TelemetrySnapshot { get; set; }

    /// <summary>
    /// Gets or sets the populated length of <see cref="TelemetrySnapshot"/>.
    /// </summary>
    public int TelemetrySnapshotLength { get; set; }

    /// <summary>
    /// Gets or sets the current string telemetry values indexed by normalized string key.
    /// A <see langword="null"/> entry means that channel produced no value this frame.
    /// </summary>
    public string?[]? TelemetryStringSnapshot { get; set; }

    /// <summary>
    /// Gets or sets the populated length of <see cref="TelemetryStringSnapshot"/>.
    /// </summary>
    public int TelemetryStringSnapshotLength { get; set; }

    /// <summary>
    /// Gets or sets the display-unit preferences applied from a decoded profile, or
    /// <see langword="null"/> when the theme's source profile declares none (no conversion).
    /// </summary>
    public MeasurementPreferences MeasurementPreferences { get; set; }

    /// <summary>
    /// Gets or sets the optional Resolution Studio rendering instructions.
    /// </summary>
    public DesignRenderOptions? DesignOptions { get; set; }

    /// <summary>
    /// Gets or sets geometry captured by the renderer while drawing this frame.
    /// </summary>
    public DesignFrameGeometry? DesignGeometry { get; set; }

    /// <summary>
    /// Optional frame collector the renderers use to publish per-pixel input regions.
    /// When <see langword="null"/> the compositor reports nothing for this frame.
    /// </summary>
    public IComponentHitRegionFrame? HitRegions { get; set; }

    /// <summary>
    /// Gets or sets the pod cycle state snapshot: pod ID → active configuration index.
    /// </summary>
    public IReadOnlyDictionary<string, int> PodCycleStates { get; set; } = new Dictionary<string, int>();

    /// <summary>
    /// Reinitializes this instance for a new render pass without allocating a replacement state
    /// object. Cycle states intentionally retain their reference so host-owned state can be observed.
    /// </summary>
    /// <param name="layout">The dashboard layout being rendered.</param>
    /// <param name="theme">The visual theme being rendered.</param>
    /// <param name="displaySize">The display size in pixels.</param>
    /// <param name="podCycleStates">Host-owned cycle indices keyed by pod ID.</param>
    /// <param name="activeScreenIndex">The active zero-based screen index.</param>
    /// <param name="telemetrySnapshot">Optional numeric telemetry indexed by normalized key.</param>
    /// <param name="telemetrySnapshotLength">The populated numeric snapshot length.</param>
    /// <param name="telemetryStringSnapshot">Optional string telemetry indexed by normalized key.</param>
    /// <param name="telemetryStringSnapshotLength">The populated string snapshot length.</param>
    public void Reset(
        DashboardLayout layout,
        DashboardTheme theme,
        SKSize displaySize,
        IReadOnlyDictionary<string, int> podCycleStates,
        int activeScreenIndex,
        double[]? telemetrySnapshot = null,
        int telemetrySnapshotLength = 0,
        string?[]? telemetryStringSnapshot = null,
        int telemetryStringSnapshotLength = 0)
    {
        Layout = layout;
        Theme = theme;
        DisplaySize = displaySize;
        // Timing is zeroed because the host sets it per frame after Reset; a value left over from
        // an earlier pass would skew animations.
        FrameDelta = TimeSpan.Zero;
        CurrentTime = TimeSpan.Zero;
        // Assigned by reference with no copy, so later host edits to cycle indices are visible
        // during this pass.
        PodCycleStates = podCycleStates;
        ActiveScreenIndex = activeScreenIndex;
        TelemetrySnapshot = telemetrySnapshot;
        TelemetrySnapshotLength = telemetrySnapshotLength;
        TelemetryStringSnapshot = telemetryStringSnapshot;
        TelemetryStringSnapshotLength = telemetryStringSnapshotLength;
        // Design options, geometry and hit regions are cleared so a live frame never inherits
        // editor state from the previous pass.
        DesignOptions = null;
        DesignGeometry = null;
        HitRegions = null;
    }

    /// <summary>
    /// Copies a frame snapshot into retained render-context buffers.
    /// </summary>
    /// <param name="numeric">Numeric values indexed by normalized telemetry key.</param>
    /// <param name="strings">String values indexed by normalized telemetry key.</param>
    public void CopyTelemetrySnapshot(ReadOnlySpan<double> numeric, ReadOnlySpan<string?> strings)
    {
        if (numeric.IsEmpty)
        {
            TelemetrySnapshot = null;
            TelemetrySnapshotLength = 0;
        }
        else
        {
            // The buffer only grows, so a shorter snapshot reuses the larger array;
            // TelemetrySnapshotLength marks the valid prefix and entries past it hold earlier
            // values.
            if (_numericSnapshotBuffer == null || _numericSnapshotBuffer.Length < numeric.Length)
                _numericSnapshotBuffer = new double[numeric.Length];

            numeric.CopyTo(_numericSnapshotBuffer);
            TelemetrySnapshot = _numericSnapshotBuffer;
            TelemetrySnapshotLength = numeric.Length;
        }

        // An empty string span sets the snapshot to null rather than a zero-length array, so
        // readers must handle null.
        if (strings.IsEmpty)
        {
            TelemetryStringSnapshot = null;
            TelemetryStringSnapshotLength = 0;
            return;
        }

        if (_stringSnapshotBuffer == null || _stringSnapshotBuffer.Length < strings.Length)
            _stringSnapshotBuffer = new string[strings.Length];

        strings.CopyTo(_stringSnapshotBuffer);

        // Defensive: clear any tail entries in the pooled buffer beyond the current
        // snapshot length. We currently index it positionally (Length always equals
        // schema.Count, which is stable for the lifetime of a theme), but if that
        // contract ever changes the buffer must not silently retain stale entries.
        if (_stringSnapshotBuffer.Length > strings.Length)
            Array.Clear(_stringSnapshotBuffer, strings.Length, _stringSnapshotBuffer.Length - strings.Length);

        // The exposed array may be longer than the snapshot; readers must bound reads by
        // TelemetryStringSnapshotLength.
        TelemetryStringSnapshot = _stringSnapshotBuffer;
        TelemetryStringSnapshotLength = strings.Length;
    }

    /// <summary>
    /// Calculates the bounds of a pod placement in logical pixel coordinates.
    /// </summary>
    public SKRect CalculatePodBounds(PodPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return CalculateSpanBounds(placement.Row, placement.Column, placement.RowSpan, placement.ColumnSpan);
    }

    /// <summary>
    /// Calculates the bounds of one grid cell in logical pixel coordinates.
    /// </summary>
    /// <param name="row">Zero-based grid row.</param>
    /// <param name="column">Zero-based grid column.</param>
    /// <returns>The single-cell bounds in logical pixels.</returns>
    public SKRect CalculateCellBounds(int row, int column)
    {
        // A single cell is the one-by-one span, so cell and pod bounds share the same padding and
        // gap rules.
        return CalculateSpanBounds(row, column, 1, 1);
    }

    private SKRect CalculateSpanBounds(int row, int column, int rowSpan, int columnSpan)
    {
        var grid = ActiveGrid;
        // Each side-specific padding overrides the uniform Padding only when it is set.
        float paddingLeft = grid.PaddingLeft ?? grid.Padding;
        float paddingRight = grid.PaddingRight ?? grid.Padding;
        float paddingTop = grid.PaddingTop ?? grid.Padding;
        float paddingBottom = grid.PaddingBottom ?? grid.Padding;

        float availableWidth = DisplaySize.Width - paddingLeft - paddingRight;
        float availableHeight = DisplaySize.Height - paddingTop - paddingBottom;

        // Gaps sit only between tracks: 4 columns with a gap of 8 take 24 pixels, leaving the rest
        // for the tracks.
        float totalColumnGap = (grid.Columns - 1) * (float)grid.CellGap;
        float totalRowGap = (grid.Rows - 1) * (float)grid.CellGap;

        float contentWidth = availableWidth - totalColumnGap;
        float contentHeight = availableHeight - totalRowGap;

        // Track sizes are cached by layout reference, grid reference and display size; padding or
        // gap changes on the same grid instance are not noticed until one of those keys changes.
        if (_cachedColumnWidths == null || !ReferenceEquals(_cachedLayout, Layout) || !ReferenceEquals(_cachedGrid, grid) || _cachedDisplaySize != DisplaySize)
        {
            _cachedColumnWidths = grid.ColumnDefinitions is { Count: > 0 }
                ? OverlayGridCalculator.ComputeTrackSizes(contentWidth, grid.Columns, grid.ColumnDefinitions)
                : CalculateDimensions(grid.ColumnWidths, grid.Columns, contentWidth);
            _cachedRowHeights = grid.RowDefinitions is { Count: > 0 }
                ? OverlayGridCalculator.ComputeTrackSizes(contentHeight, grid.Rows, grid.RowDefinitions)
                : CalculateDimensions(grid.RowHeights, grid.Rows, contentHeight);
            _cachedLayout = Layout;
            _cachedGrid = grid;
            _cachedDisplaySize = DisplaySize;
        }

        float[] columnWidths = _cachedColumnWidths;
        // Row heights are always assigned together with column widths, so a non-null column cache
        // means the row cache is set too.
        float[] rowHeights = _cachedRowHeights!;

        float gap = (float)grid.CellGap;
        float x = paddingLeft;
        // The origin is padding plus every earlier track and its trailing gap; with padding 10,
        // widths 100, 200 and gap 8, column 2 starts at 10 + 108 + 208 = 326.
        for (int c = 0; c < column; c++)
        {
            x += columnWidths[c] + gap;
        }

        float y = paddingTop;
        for (int r = 0; r < row; r++)
        {
            y += rowHeights[r] + gap;
        }

        float width = 0;
        // A span that runs past the last column is cut at the grid edge instead of reading past
        // the track array.
        for (int c = column; c < column + columnSpan && c < grid.Columns; c++)
        {
            width += columnWidths[c];
            // Gaps are added only between spanned tracks: columns 0 and 1 above give 100 + 8 + 200
            // = 308.
            if (c > column)
            {
                width += gap;
            }
        }

        float height = 0;
        for (int r = row; r < row + rowSpan && r < grid.Rows; r++)
        {
            height += rowHeights[r];
            if (r > row)
            {
                height += gap;
            }
        }

        return new SKRect(x, y, x + width, y + height);
    }

    private static float[] CalculateDimensions(IReadOnlyList<double>? proportions, int count, float totalSize)
    {
        var sizes = new float[count];

        // Missing proportions, or a count that does not match the track count, fall back to equal
        // tracks: 300 pixels over 3 columns gives 100 each.
        if (proportions == null || proportions.Count != count)
        {
            // A count of zero gives an empty array, so the division result is never stored.
            float equalSize = totalSize / count;
            for (int i = 0; i < count; i++)
                sizes[i] = equalSize;
        }
        else
        {
            float total = 0;
            foreach (var p in proportions)
                total += (float)p;

            // Proportions are normalized by their sum, so weights of 1 and 3 over 400 pixels give
            // 100 and 300; weights that sum to zero give non-finite sizes.
            for (int i = 0; i < count; i++)
                sizes[i] = totalSize * ((float)proportions[i] / total);
        }

        return sizes;
    }
}
