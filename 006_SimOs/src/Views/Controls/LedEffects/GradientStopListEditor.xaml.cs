/*
 * Lets a user reposition and select a gradient's stops, passing every change to the
 * GradientStopListViewModel found in DataContext; with any other DataContext, moves and selections
 * do nothing. A left-button press on a chip selects its stop, records the grab offset, captures
 * the mouse and raises EditStarted. Mouse moves turn the pointer X into a stop position through
 * GradientStopChipOffsetConverter. On release, capture is dropped, and the lost-capture handler
 * clears the dragged stop and raises EditEnded. EditEnded comes from losing capture rather than
 * from the button-up, so capture lost in any other way still ends the drag. Stop colour edits are
 * relayed as the same pair of routed events.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SimOs.ViewModels.Led.Effects;

namespace SimOs.Views.Controls.LedEffects;

/// <summary>
/// Editor for a gradient's stop list: a strip of draggable stop chips plus one row per stop.
/// Raises <see cref="EditStarted" /> and <see cref="EditEnded" /> around chip drags and stop colour edits.
/// </summary>
public partial class GradientStopListEditor : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(GradientStopListEditor),
            new PropertyMetadata(string.Empty));

    public static readonly RoutedEvent EditStartedEvent =
        EventManager.RegisterRoutedEvent(nameof(EditStarted), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(GradientStopListEditor));

    public static readonly RoutedEvent EditEndedEvent =
        EventManager.RegisterRoutedEvent(nameof(EditEnded), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(GradientStopListEditor));

    // The stop tracking the pointer while its chip is captured (null outside a drag).
    private GradientStopRowViewModel? _draggedRow;

    // Pointer-to-chip-centre offset captured at press, so the chip doesn't snap under the pointer.
    private double _dragGrabOffset;

    public GradientStopListEditor() => this.InitializeComponent();

    public event RoutedEventHandler EditStarted
    {
        add => this.AddHandler(EditStartedEvent, value);
        remove => this.RemoveHandler(EditStartedEvent, value);
    }

    public event RoutedEventHandler EditEnded
    {
        add => this.AddHandler(EditEndedEvent, value);
        remove => this.RemoveHandler(EditEndedEvent, value);
    }

    public string Title
    {
        get => (string)this.GetValue(TitleProperty);
        set => this.SetValue(TitleProperty, value);
    }

    private GradientStopListViewModel? List => this.DataContext as GradientStopListViewModel;

    /// <summary>Drag visualization: live-move a chip via its view-model.</summary>
    internal void MoveChipTo(GradientStopRowViewModel row, double centerX)
    {
        // The centre X is measured from the strip's left and mapped to a stop position using the
        // strip's current ActualWidth.
        this.List?.MoveStop(
            row,
            GradientStopChipOffsetConverter.PositionAt(centerX, this.StopChips.ActualWidth));
    }

    /// <summary>The row view-model behind a chip or row, or null outside the editor.</summary>
    private static GradientStopRowViewModel? RowOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as GradientStopRowViewModel;

    private void Select(GradientStopRowViewModel row)
    {
        this.List?.Select(row);
        // If no container has been generated for this row, the stop is still selected but nothing
        // scrolls.
        if (this.StopRows.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement container)
        {
            container.BringIntoView();
        }
    }

    private void OnChipMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement chip || RowOf(sender) is not { } row)
        {
            return;
        }

        this.Select(row);
        chip.Focus();                  // keyboard arrows work after a mouse interaction
        // The offset is the pointer's X minus the chip centre, which is taken as ChipLeft + 8.
        // With the pointer at 110 and ChipLeft at 98, the centre is 106 and the offset is 4; a
        // later pointer X of 150 gives a centre of 146, so the chip keeps its place relative to
        // the pointer.
        this._dragGrabOffset = e.GetPosition(StopChips).X
            - (GradientStopChipOffsetConverter.ChipLeft(row.Position, this.StopChips.ActualWidth)
                + 8);
        // If capture fails, the stop stays selected and the press is still marked handled, but no
        // drag state is set and EditStarted is not raised.
        if (chip.CaptureMouse())
        {
            this._draggedRow = row;
            // One begin per drag.
            this.RaiseEvent(new RoutedEventArgs(EditStartedEvent, this));
        }

        e.Handled = true;
    }

    private void OnChipMouseMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored unless a drag is under way and this chip still holds the capture.
        if (this._draggedRow is not { } row || sender is not FrameworkElement chip || !chip.IsMouseCaptured)
        {
            return;
        }

        this.MoveChipTo(row, e.GetPosition(this.StopChips).X - this._dragGrabOffset);
        e.Handled = true;
    }

    private void OnChipMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { IsMouseCaptured: true } chip)
        {
            chip.ReleaseMouseCapture(); // → OnChipLostMouseCapture finishes the drag
            e.Handled = true;
        }
    }

    private void OnChipLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can be lost without a drag having started; this guard keeps EditEnded paired
        // with a preceding EditStarted.
        if (this._draggedRow is null)
        {
            return;
        }

        this._draggedRow = null;
        this.RaiseEvent(new RoutedEventArgs(EditEndedEvent, this));
    }

    private void OnChipKeyDown(object sender, KeyEventArgs e)
    {
        if (RowOf(sender) is not { } row || this.List is not { } list)
        {
            return;
        }

        var direction = e.Key switch
        {
            Key.Left or Key.Down => -1,
            Key.Right or Key.Up => 1,
            _ => 0,
        };
        // Keys other than the four arrows are left unhandled so they keep their normal behaviour.
        if (direction == 0)
        {
            return;
        }

        // The position is rounded to a whole percent before it is stepped. For example, 0.374 with
        // Right gives (37 + 1) / 100 = 0.38, so a stop that is off the grid lands on it.
        this.Select(row);
        // One percent step.
        list.MoveStop(row, (Math.Round(row.Position * 100) + direction) / 100);
        e.Handled = true;
    }

    private void OnRowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Using the preview event means the row is selected even when a control inside it handles
        // the click.
        if (RowOf(sender) is { } row)
        {
            this.List?.Select(row);
        }
    }

    private void OnPercentGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            this.List?.Select(row);
        }
    }

    /// <summary>
    /// Colour edits raise the same routed events as chip drags, so a listener handles both kinds of
    /// edit in one place.
    /// </summary>
    private void OnStopColorEditStarted(object sender, System.EventArgs e) =>
        this.RaiseEvent(new RoutedEventArgs(EditStartedEvent, this));

    private void OnStopColorEditEnded(object sender, System.EventArgs e) =>
        this.RaiseEvent(new RoutedEventArgs(EditEndedEvent, this));
}
