/*
 * Keeps a gradient preview strip and three draggable stop chips in step with the sidebar's
 * gradient editor, and turns mouse, keyboard and color-edit input into editor calls. On a data
 * context change the panel moves its Changed subscription to the new editor and redraws. Each
 * Changed event rebuilds the strip brush and repositions the chips. A chip drag runs from
 * mouse-down with capture, through mouse moves, to lost capture, and is bracketed by
 * BeginEditSession and EndEditSession on the sidebar view model, as color edits are.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.ViewModels.Led;

namespace SimOs.Views.Controls.Led;

/// <summary>
/// Sidebar gradients tab content: draggable stop-editor controls above the shared
/// solids panel (gradient groups reuse all of its controls).
/// </summary>
public partial class LedSidebarGradientsPanel : UserControl {
    /// <summary>
    /// Inset of each chip row from the strip ends (a chip is 16 DIPs wide, so its
    /// center may still reach both ends at 0/100).
    /// </summary>
    private const double StripInset = 8.0;

    /// <summary>
    /// The editor whose Changed event is subscribed; it is unsubscribed before being replaced so an
    /// old editor stops driving this panel.
    /// </summary>
    private LedSidebarGradientEditorViewModel? _editor;
    /// <summary>
    /// Non-null only while a chip drag started here holds mouse capture, which also marks that an
    /// edit session is open.
    /// </summary>
    private LedSidebarGradientStopViewModel? _draggedStop;
    /// <summary>
    /// Keeps the grabbed point under the cursor, so the chip does not jump to center itself on the
    /// first move.
    /// </summary>
    private double _dragGrabOffset;

    public LedSidebarGradientsPanel() {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private LedSidebarViewModel? ViewModel => DataContext as LedSidebarViewModel;

    /// <summary>
    /// Moves a stop to the strip position under a chip-canvas x-coordinate.
    /// </summary>
    internal void MoveChipTo(LedSidebarGradientStopViewModel stop, double centerX) {
        // Maps a canvas x to a 0..1 fraction: a canvas 216 wide gives track 200, and centerX 108
        // gives (108 - 8) / 200 = 0.5. Points past the strip ends give fractions outside 0..1,
        // passed on unchanged to DragStop.
        double track = ChipCanvas.ActualWidth - 2 * StripInset;
        if (_editor is null || track <= 0) {
            return;
        }

        _editor.DragStop(stop, (centerX - StripInset) / track);
    }

    private static LedSidebarGradientStopViewModel? StopOf(object sender) {
        return (sender as FrameworkElement)?.DataContext as LedSidebarGradientStopViewModel;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
        if (_editor is not null) {
            _editor.Changed -= OnEditorChanged;
        }

        // A data context that is not a LedSidebarViewModel leaves no editor, which clears the
        // strip background.
        _editor = (e.NewValue as LedSidebarViewModel)?.SidebarGradientEditor;
        if (_editor is not null) {
            _editor.Changed += OnEditorChanged;
        }

        RefreshStrip();
    }

    private void OnEditorChanged(object? sender, EventArgs e) {
        RefreshStrip();
    }

    private void OnChipCanvasSizeChanged(object sender, SizeChangedEventArgs e) {
        PositionChips();
    }

    private void RefreshStrip() {
        if (_editor is null) {
            GradientStrip.SetCurrentValue(Border.BackgroundProperty, null);
            return;
        }

        var stops = new GradientStopCollection();
        foreach (LedSidebarGradientStopViewModel stop in _editor.Stops) {
            stops.Add(new GradientStop(stop.Color, stop.Position));
        }

        // Stop positions are used directly as brush offsets along a horizontal line through the
        // strip's vertical middle.
        GradientStrip.SetCurrentValue(Border.BackgroundProperty, new LinearGradientBrush(stops, new Point(0, 0.5), new Point(1, 0.5)));

        PositionChips();
    }

    private void PositionChips() {
        if (_editor is null) {
            return;
        }

        // Chip centers may reach both strip ends.
        double track = Math.Max(0, ChipCanvas.ActualWidth - 2 * StripInset);
        PositionChip(StartChip, _editor.Start, track);
        PositionChip(MiddleChip, _editor.Middle, track);
        PositionChip(EndChip, _editor.End, track);
    }

    private static void PositionChip(FrameworkElement chip, LedSidebarGradientStopViewModel stop, double track) {
        // Centers the chip on its position: position 1 on a 200 track with a 16-wide chip gives 8
        // + 200 - 8 = 200.
        Canvas.SetLeft(chip, StripInset + stop.Position * track - chip.Width / 2);
    }

    private void OnChipMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (sender is not FrameworkElement chip || StopOf(sender) is not { } stop || _editor is null) {
            return;
        }

        _editor.Select(stop);
        chip.Focus();
        _dragGrabOffset = e.GetPosition(ChipCanvas).X - (Canvas.GetLeft(chip) + chip.Width / 2);
        // The session opens only when capture succeeds, so lost capture closes exactly the
        // sessions opened here.
        if (chip.CaptureMouse()) {
            _draggedStop = stop;
            ViewModel?.BeginEditSession();
        }

        e.Handled = true;
    }

    private void OnChipMouseMove(object sender, MouseEventArgs e) {
        if (_draggedStop is not { } stop || sender is not FrameworkElement chip || !chip.IsMouseCaptured) {
            return;
        }

        MoveChipTo(stop, e.GetPosition(ChipCanvas).X - _dragGrabOffset);
        e.Handled = true;
    }

    private void OnChipMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        if (sender is FrameworkElement chip && chip.IsMouseCaptured) {
            // Releasing capture raises LostMouseCapture, which finishes the drag.
            chip.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    private void OnChipLostMouseCapture(object sender, MouseEventArgs e) {
        // Any loss of capture, not only button release, ends the drag and its edit session.
        if (_draggedStop is null) {
            return;
        }

        _draggedStop = null;
        ViewModel?.EndEditSession();
    }

    private void OnChipKeyDown(object sender, KeyEventArgs e) {
        if (StopOf(sender) is not { } stop || _editor is null) {
            return;
        }

        // Right/Up increment, Left/Down decrement.
        int direction = e.Key switch {
            Key.Right or Key.Up => 1,
            Key.Left or Key.Down => -1,
            _ => 0
        };
        if (direction == 0) {
            return;
        }

        _editor.Select(stop);
        // Rounds the current percent before stepping: 42.6 with Right becomes 43 + 1 = 44, sent as
        // 0.44.
        _editor.DragStop(stop, (Math.Round(stop.Percent) + direction) / 100.0);
        e.Handled = true;
    }

    private void OnStopRowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (StopOf(sender) is { } stop) {
            // Clicking anywhere in a stop's row selects that stop before its child controls handle
            // the click.
            _editor?.Select(stop);
        }
    }

    private void OnStopPercentGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
        if (StopOf(sender) is { } stop) {
            _editor?.Select(stop);
        }
    }

    private void OnStopColorEditStarted(object? sender, EventArgs e) {
        // Color-picker edits are bracketed in an edit session the same way chip drags are.
        ViewModel?.BeginEditSession();
    }

    private void OnStopColorEditEnded(object? sender, EventArgs e) {
        ViewModel?.EndEditSession();
    }
}
