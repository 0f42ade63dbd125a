using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SimOs.Controls;

namespace SimOs.Core.Content.Markdown;

/// <summary>Lays out article tables, dividing the width by content.</summary>
/// <remarks>
/// A grid gives every column an equal share through proportional star widths.
/// This panel instead gives the numeric columns the width their body cells ask
/// for and shares what remains among the other columns, capping each at a
/// share of the room.  The first column is given at least its reserved width,
/// so a long name is not folded into an unreadably narrow stack.  When even
/// the least widths do not fit, the cells are stacked under their headings.
/// </remarks>
public sealed class ArticleTablePanel : Panel
{
    /// <summary>Identifies the <see cref="DividerBrush"/> dependency property.</summary>
    public static readonly DependencyProperty DividerBrushProperty = DependencyProperty.Register(
        nameof(DividerBrush),
        typeof(Brush),
        typeof(ArticleTablePanel),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private const double DividerThickness = 1d;
    private const double StackedLabelGap = 2d;

    /// <summary>Gets or sets the brush of the one-pixel rules between rows.</summary>
    public Brush? DividerBrush
    {
        get => (Brush?)GetValue(DividerBrushProperty);
        set => SetValue(DividerBrushProperty, value);
    }

    /// <summary>Gets the number of rows, the header included.</summary>
    public int RowCount { get; private set; }

    /// <summary>Gets the number of columns.</summary>
    public int ColumnCount { get; private set; }

    /// <summary>Gets a value indicating whether row 0 is the header.</summary>
    public bool HasHeader { get; private set; }

    /// <summary>Gets the width reserved for the first column.</summary>
    public double FirstColumnMinWidth { get; private set; }

    /// <summary>Gets the largest share of room an ordinary column may take.</summary>
    public double ColumnMaxShare { get; private set; } = 0.4;

    /// <summary>Gets the narrowest share an ordinary text column may receive.</summary>
    public double MinColumnWidth { get; private set; }

    /// <summary>Gets a value indicating whether the table has its content's width.</summary>
    public bool SizesToContent { get; private set; }

    /// <summary>Gets a value indicating whether the panel is laid out stacked.</summary>
    public bool IsStacked { get; private set; }

    /// <summary>Gets the last resolved column widths.</summary>
    public IReadOnlyList<double> ColumnWidths => _columnWidths;

    /// <summary>Gets a value indicating whether a column is numeric and right-aligned.</summary>
    public bool IsNumericColumn(int column) =>
        column >= 0 && column < _numericColumns.Length && _numericColumns[column];

    /// <summary>A stacked label drawn one line above its body cell.</summary>
    private sealed record StackedLabel(MicroLabel Source, Point Origin);

    private readonly Dictionary<UIElement, Rect> _stackedRects = new();
    private readonly List<StackedLabel> _stackedLabels = new();

    // The rules between rows are not children; they are drawn in OnRender
    // from these offsets.
    private readonly List<double> _dividers = new();
    private bool[] _numericColumns = Array.Empty<bool>();
    private double[] _columnWidths = Array.Empty<double>();
    private double[] _rowHeights = Array.Empty<double>();
    private double _measuredWidth;

    /// <summary>Configures the panel from the table that filled it.</summary>
    internal void Configure(int rowCount,
                            bool hasHeader,
                            bool[] numericColumns,
                            double firstColumnMinWidth,
                            double columnMaxShare,
                            double minColumnWidth)
    {
        RowCount = rowCount;
        HasHeader = hasHeader;
        _numericColumns = numericColumns;
        ColumnCount = numericColumns.Length;
        FirstColumnMinWidth = firstColumnMinWidth;
        ColumnMaxShare = columnMaxShare;
        MinColumnWidth = minColumnWidth;

        // The last column being numeric is taken to mean the whole table is sized to its content,
        // so a table ending in a figure column stops where its numbers do.
        SizesToContent = numericColumns.Length != 0
            && numericColumns[numericColumns.Length - 1];
        InvalidateMeasure();
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize)
    {
        // At least one column is kept so the arrays and the column clamp in Place stay valid for a
        // panel configured with none.
        int columns = Math.Max(ColumnCount, 1);
        double[] natural = new double[columns];
        double[] bodyNatural = new double[columns];
        double[] headerWord = new double[columns];

        foreach (UIElement child in InternalChildren)
        {
            // Children are measured with no width at all, so each set of
            // wrapped text reports the width it wants on one line.
            child.Measure(new Size(
                double.PositiveInfinity,
                double.PositiveInfinity));

            (int row, int column, int span) = Place(child, columns);
            // Spanning cells are left out of the natural widths, since their width belongs to no
            // single column.
            if (span != 1)
            {
                continue;
            }

            natural[column] = Math.Max(natural[column], child.DesiredSize.Width);
            if (IsHeaderRow(row))
            {
                // A header asks only for its widest word, not its whole line, so a long heading
                // may wrap rather than widen its column.
                headerWord[column] = Math.Max(headerWord[column], HeaderWordWidth(child));
            }
            else
            {
                bodyNatural[column] = Math.Max(bodyNatural[column], child.DesiredSize.Width);
            }
        }

        if (FirstColumnMinWidth > 0)
        {
            // The reserved width is folded into the natural width as well as the minimum, so the
            // first column also asks for it when room is shared.
            natural[0] = Math.Max(natural[0], FirstColumnMinWidth);
        }

        double[] minimums = MinimumWidths(natural, bodyNatural, headerWord);

        // Stacking is decided against the least widths of the columns, so a
        // table whose minimums fit is laid out as a grid, and only one that
        // cannot fit is reshaped.
        bool stacked = columns > 1
            && !double.IsInfinity(availableSize.Width)
            && minimums.Sum() > availableSize.Width;
        SetStacked(stacked);

        if (stacked)
        {
            return MeasureStacked(availableSize.Width, columns);
        }

        // With infinite room the widths come back as the naturals, so an unbounded table is as
        // wide as its widest cells.
        _columnWidths = ResolveColumnWidths(natural, minimums, availableSize.Width);
        _measuredWidth = _columnWidths.Sum();

        _rowHeights = new double[Math.Max(RowCount, 1)];
        foreach (UIElement child in InternalChildren)
        {
            (int row, int column, int span) = Place(child, columns);
            // A spanning cell is measured against the sum of the columns it covers; for widths 80,
            // 60 and 40, a span of two from column 1 gets 100.
            double width = _columnWidths.Skip(column).Take(span).Sum();

            child.Measure(new Size(width, double.PositiveInfinity));
            if (row < _rowHeights.Length)
            {
                // Rows beyond RowCount are measured but add no height.
                _rowHeights[row] = Math.Max(_rowHeights[row], child.DesiredSize.Height);
            }
        }

        // A rule comes only between rows and spans the panel's full width.
        _dividers.Clear();
        for (int row = 1; row < _rowHeights.Length; row++)
        {
            // Each rule sits in the unit just above its row's top, as RowTop counts one rule after
            // every earlier row.
            _dividers.Add(RowTop(row) - DividerThickness);
        }

        // Rows are separated by one rule each, so three rows of 20 make 20 × 3 + 2 = 62.
        double height = _rowHeights.Sum() + DividerThickness * Math.Max(0, _rowHeights.Length - 1);
        return new Size(_columnWidths.Sum(), height);
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size finalSize)
    {
        int columns = Math.Max(ColumnCount, 1);
        // Half a unit of tolerance keeps rounding between measure and arrange from triggering a
        // second layout pass.
        if (Math.Abs(finalSize.Width - _measuredWidth) > 0.5)
        {
            // The final width differs from the one measured against, so the
            // layout is resolved again for the width actually given.
            MeasureOverride(new Size(finalSize.Width, double.PositiveInfinity));
        }

        if (IsStacked)
        {
            foreach (UIElement child in InternalChildren)
            {
                // A child with no stacked rectangle, such as a collapsed header cell, is arranged
                // at an empty rectangle.
                child.Arrange(_stackedRects.TryGetValue(child, out Rect rectangle)
                    ? rectangle
                    : default);
            }

            return new Size(_measuredWidth, finalSize.Height);
        }

        foreach (UIElement child in InternalChildren)
        {
            (int row, int column, int span) = Place(child, columns);
            double left = _columnWidths.Take(column).Sum();
            double width = _columnWidths.Skip(column).Take(span).Sum();

            child.Arrange(new Rect(left, RowTop(row), width,
                row < _rowHeights.Length ? _rowHeights[row] : 0));
        }

        return new Size(_columnWidths.Sum(), finalSize.Height);
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double width = RenderSize.Width;
        if (DividerBrush is { } brush)
        {
            foreach (double offset in _dividers)
            {
                // A rule lands on whole pixels on the physical display, and an
                // unhinted one half-way across a pixel dims it.
                double y = Math.Round(offset);
                // The guideline pins both edges of the rule so it is snapped to device pixels
                // rather than blurred across two.
                dc.PushGuidelineSet(new GuidelineSet(new[] { 0d, width }, new[] { y, y + DividerThickness }));
                dc.DrawRectangle(brush, null, new Rect(0, y, width, DividerThickness));
                dc.Pop();
            }
        }

        if (!IsStacked)
        {
            return;
        }

        // In a right-to-left layout the framework mirrors the drawing coordinates, so each label lands at the far edge.
        bool rightToLeft = FlowDirection == FlowDirection.RightToLeft;
        foreach (StackedLabel label in _stackedLabels)
        {
            // The label is formatted left-to-right, and its mirroring is left to the framework.
            FormattedText text = FormatLabel(label.Source);
            double x = rightToLeft
                ? label.Origin.X
                : label.Origin.X;

            dc.DrawText(text, new Point(x, label.Origin.Y));
        }
    }

    /// <summary>Gets a child's row, column, and column span.</summary>
    private static (int Row, int Column, int Span) Place(UIElement child, int columns)
    {
        // The clamp keeps a span no wider than the grid, since this panel's
        // placement is read even when the markup gave none.
        int column = Math.Clamp(Grid.GetColumn(child), 0, columns - 1);
        // A span running past the last column is cut back; at column 2 of 4 the span is at most 2.
        int span = Math.Clamp(Grid.GetColumnSpan(child), 1, columns - column);
        // The row is not clamped; callers check it against the row count themselves.
        return (Grid.GetRow(child), column, span);
    }

    /// <summary>The widest single word of a header cell, with its padding.</summary>
    private static double HeaderWordWidth(UIElement child)
    {
        if (child is not Border { Child: MicroLabel title } border)
        {
            return 0;
        }

        return title.LongestWordWidth + border.Padding.Left + border.Padding.Right
            + title.Margin.Left + title.Margin.Right;
    }

    /// <summary>The padding at the top of a cell, zero for one drawn flat.</summary>
    private static double TopPadding(UIElement element) =>
        (element as Border)?.Padding.Top ?? 0;

    /// <summary>The padding at a cell's reading-start edge, zero when flat.</summary>
    private static double LeftPadding(UIElement element) =>
        (element as Border)?.Padding.Left ?? 0;

    /// <summary>Shares a width among columns between their minimums and naturals.</summary>
    private static double[] DistributeWidths(
        double[] natural,
        double[] minimum,
        double available)
    {
        // Every column keeps at least the width it cannot break below.  The
        // rest is divided in proportion to how far each column is from the
        // width it would like, which is what keeps a long name from being
        // folded into a stack two lines tall.
        double[] widths = minimum.ToArray();
        // Slack can be negative when the minimums overflow, which leaves every column short of its
        // minimum by a proportional amount.
        double slack = available - minimum.Sum();
        double wanted = natural
            .Select((width, column) => Math.Max(0, width - widths[column]))
            .Sum();

        // When every column can reach its natural width, the surplus goes to the last column so
        // the table fills the room.
        if (wanted <= Math.Max(slack, 0))
        {
            for (int column = 0; column < widths.Length; column++)
            {
                widths[column] = Math.Max(widths[column], natural[column]);
            }

            widths[widths.Length - 1] += available - widths.Sum();
            return widths;
        }

        for (int column = 0; column < widths.Length; column++)
        {
            // Each column gets slack in proportion to its shortfall: with 100 spare and shortfalls
            // of 30 and 10, they gain 75 and 25.
            widths[column] += slack * Math.Max(0, natural[column] - minimum[column]) / wanted;
        }

        return widths;
    }

    /// <summary>Gets a value indicating whether a row is the header row.</summary>
    private bool IsHeaderRow(int row) => HasHeader && row == 0;

    /// <summary>Gets the least width each column may be given.</summary>
    private double[] MinimumWidths(double[] natural, double[] bodyNatural, double[] headerWord)
    {
        double[] widths = new double[natural.Length];
        for (int column = 0; column < natural.Length; column++)
        {
            // A numeric column's minimum is its widest body cell, so figures never wrap; a text
            // column may shrink to MinColumnWidth or its natural width if that is smaller.
            double capped = IsNumericColumn(column)
                ? bodyNatural[column]
                : Math.Min(natural[column], MinColumnWidth);
            widths[column] = Math.Max(capped, headerWord[column]);
        }

        if (FirstColumnMinWidth > 0)
        {
            widths[0] = Math.Max(widths[0], FirstColumnMinWidth);
        }

        return widths;
    }

    /// <summary>Switches between the grid layout and the stacked one.</summary>
    /// <remarks>
    /// A stacked column needs no header row, so its header cells are collapsed
    /// and their labels drawn above their body cells instead.
    /// </remarks>
    private void SetStacked(bool stacked)
    {
        IsStacked = stacked;
        Visibility visibility = stacked
            ? Visibility.Collapsed
            : Visibility.Visible;

        foreach (UIElement child in InternalChildren)
        {
            // SetCurrentValue keeps any binding or local value on Visibility, and the comparison
            // avoids setting a value that is already current.
            if (IsHeaderRow(Grid.GetRow(child)) && child.Visibility != visibility)
            {
                child.SetCurrentValue(VisibilityProperty, visibility);
            }
        }
    }

    /// <summary>Measures the panel as one column per narrow entry under its header.</summary>
    private Size MeasureStacked(double width, int columns)
    {
        _columnWidths = Enumerable.Repeat(width, columns).ToArray();
        _measuredWidth = width;
        _stackedRects.Clear();
        _stackedLabels.Clear();
        _dividers.Clear();

        // The header words, keyed by the column they head, are drawn above
        // that column's body cell rather than through the grid.
        var headings = new Dictionary<int, MicroLabel>();
        var bodies = new List<(int Row, int Column, UIElement Child)>();

        foreach (UIElement child in InternalChildren)
        {
            (int row, int column, _) = Place(child, columns);
            if (IsHeaderRow(row))
            {
                // A collapsed header is measured at zero so it holds no stale desired size.
                child.Measure(default);
                if (child is Border { Child: MicroLabel word })
                {
                    // Only a Border wrapping a MicroLabel yields a heading; other header cells
                    // give their column no label.
                    headings[column] = word;
                }

                continue;
            }

            child.Measure(new Size(width, double.PositiveInfinity));
            bodies.Add((row, column, child));
        }

        // Cells are laid out row by row, and within a row by column, so a
        // label is always read before the cell it names.
        double y = 0;
        bool firstRow = true;
        foreach (IGrouping<int, (int Row, int Column, UIElement Child)> row in bodies
            .OrderBy(entry => entry.Row)
            .GroupBy(entry => entry.Row))
        {
            if (!firstRow)
            {
                _dividers.Add(y);
                y += DividerThickness;
            }

            firstRow = false;
            foreach ((int _, int column, UIElement child) in row.OrderBy(entry => entry.Column))
            {
                // Column 0 is left without a label, as its cell starts each stacked entry; an
                // empty heading gets no label either.
                if (column > 0 && headings.TryGetValue(column, out MicroLabel? word)
                    && word.Text.Length > 0)
                {
                    double labelTop = y + TopPadding(child);
                    _stackedLabels.Add(new StackedLabel(word,
                        new Point(LeftPadding(child), labelTop)));

                    // The cell's own top padding is taken off here, so that
                    // once the cell adds it back its content starts a small
                    // gap below the label.
                    y = labelTop + FormatLabel(word).Height + StackedLabelGap - TopPadding(child);
                }

                // Every stacked cell takes the full width, whatever its column.
                _stackedRects[child] = new Rect(0, y, width, child.DesiredSize.Height);
                y += child.DesiredSize.Height;
            }
        }

        return new Size(width, y);
    }

    /// <summary>Gets the laid-out label.</summary>
    private FormattedText FormatLabel(MicroLabel label) => new(
        label.Text,
        System.Globalization.CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        new Typeface(label.FontFamily, FontStyles.Normal, label.FontWeight,
            FontStretches.Normal),
        label.FontSize,
        label.Foreground,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Gets the top of a row, counting every rule above it.</summary>
    private double RowTop(int row)
    {
        double top = 0;
        for (int earlier = 0; earlier < row && earlier < _rowHeights.Length; earlier++)
        {
            top += _rowHeights[earlier] + DividerThickness;
        }

        return top;
    }

    /// <summary>Resolves the final column widths for an available width.</summary>
    private double[] ResolveColumnWidths(double[] natural, double[] minimum, double available)
    {
        if (double.IsInfinity(available) || double.IsNaN(available) || natural.Length == 0)
        {
            // With no usable width or no columns there is nothing to share, so the naturals are
            // kept.
            return natural;
        }

        // A table with its content's width needs no proportional share and no
        // column absorbing the remainder, so it is left to stop where its
        // numbers do.
        if (SizesToContent && natural.Sum() <= available)
        {
            return natural;
        }

        double[] shared = ShareWidths(natural, available);
        // Shared widths are kept only if each column stays within half a unit of its minimum, and
        // otherwise the minimums are honoured through DistributeWidths.
        return shared.Select((width, column) => width >= minimum[column] - 0.5).All(fits => fits)
            ? shared
            : DistributeWidths(natural, minimum, available);
    }

    /// <summary>Gets the widths for a page column's share of a line.</summary>
    private double[] ShareWidths(double[] natural, double available)
    {
        double[] widths = new double[natural.Length];
        double maximum = available * ColumnMaxShare;
        double committed = 0;

        // Every column but the last is capped at its share of the room, and the last takes
        // whatever remains, down to zero.
        for (int column = 0; column < natural.Length - 1; column++)
        {
            double width = Math.Min(natural[column], maximum);
            if (column == 0)
            {
                // The reserved first-column width is bounded by the room, so it can never on its
                // own exceed the available width.
                width = Math.Max(width, Math.Min(FirstColumnMinWidth, available));
            }

            widths[column] = width;
            committed += width;
        }

        widths[widths.Length - 1] = Math.Max(0, available - committed);
        return widths;
    }
}
