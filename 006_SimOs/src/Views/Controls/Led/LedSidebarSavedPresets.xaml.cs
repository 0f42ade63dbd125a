using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SimOs.Views.Controls.Led;

public partial class LedSidebarSavedPresets : UserControl
{
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(LedSidebarSavedPresets), new PropertyMetadata(false));

    private const double MinHeadingColumnWidth = 120;
    private const double HeaderColumnSpacing = 12;
    private const double ActionSpacing = 8;
    /// <summary>
    /// Below this width the whole control reports IsCompact; SetCurrentValue keeps any binding or
    /// style on the property intact.
    /// </summary>
    private const double CompactRowWidth = 340;

    /// <summary>
    /// Null until the first layout pass, so the first call to UpdateHeaderLayout always applies a
    /// mode.
    /// </summary>
    private bool? _headerIsNarrow;
    private bool? _actionsStacked;

    public LedSidebarSavedPresets()
    {
        InitializeComponent();
        SizeChanged += (_, e) => SetCurrentValue(IsCompactProperty, e.NewSize.Width < CompactRowWidth);
    }

    public bool IsCompact => (bool)GetValue(IsCompactProperty);

    private void OnHeaderGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
            UpdateHeaderLayout(e.NewSize.Width);
    }

    private void OnSaveButtonLabelUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
        // Remeasure once the button's text is bound and known — the button's default DesiredSize
        // is its Content-driven height on first pass and may not reflect the final bound text,
        // which would lead to the buttons sitting in the wrong stacking mode at boot.
        if (HeaderGrid.ActualWidth > 0)
            UpdateHeaderLayout(HeaderGrid.ActualWidth);
    }

    /// <summary>
    /// Worked example: buttons 100 and 90 wide give an actions row of 198, so the header goes
    /// narrow below 330 and the buttons stack below 198.
    /// </summary>
    private void UpdateHeaderLayout(double gridWidth)
    {
        // Measuring with infinite space gives each button's natural width, unaffected by the
        // column it currently sits in.
        SavePresetButton.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        ImportPresetButton.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var actionsRowWidth = SavePresetButton.DesiredSize.Width + ActionSpacing + ImportPresetButton.DesiredSize.Width;
        var isNarrow = gridWidth < actionsRowWidth + MinHeadingColumnWidth + HeaderColumnSpacing;
        // Even in narrow mode the actions pair (Save | Import) can exceed the grid width on
        // small screens or with longer labels; in that case stack the two buttons vertically.
        var actionsStacked = isNarrow && gridWidth < actionsRowWidth;

        // Only touch the attached properties when the layout mode actually changes — resetting
        // them on every pass (every click, SelectionChanged, hover) made layout flicker.
        if (_headerIsNarrow == isNarrow && _actionsStacked == actionsStacked)
            return;

        _headerIsNarrow = isNarrow;
        _actionsStacked = actionsStacked;

        // When stacked, Save spans all three columns and Import drops to the row below it, spaced
        // by ActionSpacing.
        SavePresetButton.SetValue(Grid.ColumnSpanProperty, actionsStacked ? 3 : 1);

        ImportPresetButton.SetValue(Grid.RowProperty, actionsStacked ? 1 : 0);
        ImportPresetButton.SetValue(Grid.ColumnProperty, actionsStacked ? 0 : 2);
        ImportPresetButton.SetValue(Grid.ColumnSpanProperty, actionsStacked ? 3 : 1);
        ImportPresetButton.SetCurrentValue(FrameworkElement.MarginProperty,
            actionsStacked ? new Thickness(0, ActionSpacing, 0, 0) : new Thickness(0));

        // Narrow mode moves the whole actions group under the heading, across all three columns.
        if (isNarrow)
        {
            HeaderActions.SetValue(Grid.RowProperty, 1);
            HeaderActions.SetValue(Grid.ColumnProperty, 0);
            HeaderActions.SetValue(Grid.ColumnSpanProperty, 3);
            HeaderActions.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(0, HeaderColumnSpacing, 0, 0));
        }
        else
        {
            HeaderActions.SetValue(Grid.RowProperty, 0);
            HeaderActions.SetValue(Grid.ColumnProperty, 2);
            HeaderActions.SetValue(Grid.ColumnSpanProperty, 1);
            HeaderActions.SetCurrentValue(FrameworkElement.MarginProperty, new Thickness(0));
        }
    }

    /// <summary>
    /// Focuses and selects the name as soon as the inline editor appears, so typing replaces it.
    /// </summary>
    private void OnNameEditorIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && sender is TextBox textBox)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// Losing focus commits the rename, so clicking elsewhere saves it rather than discarding it.
    /// </summary>
    private void OnNameEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SimOs.ViewModels.Led.LedSidebarPresetItemViewModel presetItem })
            presetItem.CommitRenameCommand.Execute(null);
    }
}
