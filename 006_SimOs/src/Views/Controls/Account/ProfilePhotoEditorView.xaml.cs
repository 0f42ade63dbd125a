/*
 * Turns mouse drags and arrow keys on the crop viewport into Pan calls on the view model, and each
 * call passes the viewport's current width. A drag begins on mouse-down, which stores the start
 * point and captures the mouse. Each move then sends the offset from the last stored point.
 * Mouse-up ends the drag by clearing that point and releasing capture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SimOs.ViewModels;

namespace SimOs.Views.Controls.Account;

/// <summary>
/// The profile-photo crop editor. Pure presentation — the code here only
/// forwards raw mouse/keyboard input to <see cref="ProfilePhotoEditorViewModel"/>
/// as pixel deltas (drag: delta since the last mouse position; keyboard: 8px
/// steps).
/// </summary>
public partial class ProfilePhotoEditorView : UserControl
{
    private const double KeyStep = 8;

    /// <summary>
    /// Null means no drag is in progress, so mouse moves are ignored.
    /// </summary>
    private Point? _dragFrom;

    public ProfilePhotoEditorView()
    {
        InitializeComponent();
    }

    private ProfilePhotoEditorViewModel? Editor => DataContext as ProfilePhotoEditorViewModel;

    private void OnCropViewportMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focusing the viewport lets it receive the arrow keys handled below.
        CropViewport.Focus();
        _dragFrom = e.GetPosition(CropViewport);
        CropViewport.CaptureMouse();
        e.Handled = true;
    }

    private void OnCropViewportMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragFrom is not { } from) return;
        var vm = Editor;
        if (vm == null) return;

        var current = e.GetPosition(CropViewport);
        vm.Pan(current.X - from.X, current.Y - from.Y, CropViewport.ActualWidth);
        // Advancing the stored point makes each call incremental: a move from (10,10) to (14,7)
        // sends (4,-3), and the next move is measured from (14,7).
        _dragFrom = current;
    }

    private void OnCropViewportMouseUp(object sender, MouseButtonEventArgs e)
    {
        _dragFrom = null;
        CropViewport.ReleaseMouseCapture();
    }

    private void OnCropViewportKeyDown(object sender, KeyEventArgs e)
    {
        var vm = Editor;
        if (vm == null) return;

        var (dx, dy) = e.Key switch
        {
            Key.Left => (KeyStep, 0.0),
            Key.Right => (-KeyStep, 0.0),
            Key.Up => (0.0, KeyStep),
            Key.Down => (0.0, -KeyStep),
            _ => (0.0, 0.0)
        };
        // Any other key is left unhandled and keeps routing.
        if (dx == 0 && dy == 0) return;

        vm.Pan(dx, dy, CropViewport.ActualWidth);
        e.Handled = true;
    }
}
