/*
 * Dialog for the expo settings that also lets the user reorder layout rotation entries by dragging
 * a row handle. Pressing a handle records the entry and the pointer position, relative to the
 * dialog. A move with the left button held starts a drag once the system drag distance is passed.
 * A drop on a row asks the view model to move the dragged entry relative to that row. Save runs
 * SaveCommand only when it can execute and closes with Primary; Cancel closes with None.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace SimOs.Views.Windows;

/// <summary>
/// Configuration dialog hosted by a <see cref="ContentDialogHost"/>.
/// </summary>
public partial class ExpoConfigDialog : ContentDialog
{
    private ExpoLayoutRotationEntry? _dragged;
    private Point _pressedAt;

    public ExpoConfigDialog(ContentDialogHost host, ExpoConfigViewModel viewModel)
        : base(host)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = this;
        InitializeComponent();
    }

    public ExpoConfigViewModel ViewModel { get; }

    private void OnLayoutHandlePressed(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ExpoLayoutRotationEntry entry)
        {
            _dragged = entry;
            _pressedAt = e.GetPosition(this); // the dialog root: drag tracking spans every row
        }
    }

    private void OnLayoutHandleMoved(object sender, MouseEventArgs e)
    {
        if (_dragged is null || e.LeftButton != MouseButtonState.Pressed)
            return;
        var offset = e.GetPosition(this) - _pressedAt;
        // A drag starts when either axis reaches its threshold; with a 4-pixel limit, a 3 px right
        // and 5 px down move qualifies through Y.
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        var dragged = _dragged;
        _dragged = null; // DoDragDrop pumps its own loop and swallows the gesture's mouse-up
        DragDrop.DoDragDrop((DependencyObject)sender, dragged, DragDropEffects.Move);
    }

    private void OnLayoutRowDrop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ExpoLayoutRotationEntry target })
            return;

        // If the dropped data is not a layout entry, null is passed and MoveLayout decides what
        // that means.
        ViewModel.MoveLayout(e.Data.GetData(typeof(ExpoLayoutRotationEntry)) as ExpoLayoutRotationEntry, target);
        e.Handled = true;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // When saving is not allowed, the dialog stays open instead of closing as Primary.
        if (!ViewModel.SaveCommand.CanExecute(null))
            return;
        ViewModel.SaveCommand.Execute(null);
        Hide(ContentDialogResult.Primary);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Hide(ContentDialogResult.None);
    }
}
