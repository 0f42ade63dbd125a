namespace SimOs.Controls;

using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

public partial class FirmwareIdleAnimationCard : UserControl
{
    /// <summary>
    /// Wrapped rows span all nine grid columns.
    /// </summary>
    private const int RowColumnCount = 9;

    /// <summary>
    /// Minimum width (beyond the intrinsic title and buttons widths) the fields area needs to use the
    /// single-row layout.
    /// </summary>
    private const double FieldsMinWidth = 494;

    private static readonly Size InfiniteSize = new Size(double.PositiveInfinity, double.PositiveInfinity);

    /// <summary>Current width-driven layout: true = fields wrapped below, false = one horizontal row. Null
    /// until the first width change.</summary>
    private bool? _rowIsNarrow;

    public FirmwareIdleAnimationCard()
    {
        InitializeComponent();
    }

    /// <summary>Exposes the named card child (<see cref="FirmwareIdleCard"/>).</summary>
    internal Card Card => FirmwareIdleCard;

    private void OnFirmwareIdleRowGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            // Height changes cannot change the layout decision, so only width changes trigger it.
            UpdateRowLayout((Grid)sender, e.NewSize.Width);
        }
    }

    private void UpdateRowLayout(Grid grid, double gridWidth)
    {
        var titleBlock = (StackPanel)grid.FindName("FirmwareIdleTitleBlock");
        var effectField = (FrameworkElement)grid.FindName("FirmwareIdleEffectField");
        var colorThemeField = (FrameworkElement)grid.FindName("FirmwareIdleColorThemeField");
        var brightnessField = (FrameworkElement)grid.FindName("FirmwareIdleBrightnessField");
        var buttonsPanel = (StackPanel)grid.FindName("FirmwareIdleButtonsPanel");

        // The one-row layout needs the title and buttons at their intrinsic widths plus FieldsMinWidth.
        titleBlock.Measure(InfiniteSize);
        buttonsPanel.Measure(InfiniteSize);
        var requiredWidth = titleBlock.DesiredSize.Width + buttonsPanel.DesiredSize.Width + FieldsMinWidth;

        var narrow = gridWidth < requiredWidth;
        // Placements are rewritten only when the layout flips, not on every resize.
        if (_rowIsNarrow == narrow)
        {
            return;
        }

        _rowIsNarrow = narrow;
        if (narrow)
        {
            // Narrow: each field and the buttons get their own row across the full width; the
            // title stays alone in row 0.
            PlaceRowElement(effectField, 1, 0, RowColumnCount);
            PlaceRowElement(colorThemeField, 2, 0, RowColumnCount);
            PlaceRowElement(brightnessField, 3, 0, RowColumnCount);
            PlaceRowElement(buttonsPanel, 4, 0, RowColumnCount);
        }
        else
        {
            // Wide: back to the even columns of row 0, with the star columns in between sharing
            // the spare width.
            PlaceRowElement(effectField, 0, 2, 1);
            PlaceRowElement(colorThemeField, 0, 4, 1);
            PlaceRowElement(brightnessField, 0, 6, 1);
            PlaceRowElement(buttonsPanel, 0, 8, 1);
        }
    }

    private static void PlaceRowElement(FrameworkElement element, int row, int column, int columnSpan)
    {
        element.SetValue(Grid.RowProperty, row);
        element.SetValue(Grid.ColumnProperty, column);
        element.SetValue(Grid.ColumnSpanProperty, columnSpan);
    }
}
