using System.Windows.Input;
using SimOs.ViewModels.IdleScreens;
using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

/// <summary>
/// The idle-screen editor that <see cref="SimOs.Services.IdleScreenEditorLauncher"/> opens for one screen.
/// </summary>
public partial class IdleScreenEditorWindow : FluentWindow
{
    private readonly IdleScreenEditorViewModel _viewModel;

    public IdleScreenEditorWindow(IdleScreenEditorViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase)
            return;

        // Arrow keys nudge the selected layer one pixel, ten with Shift.
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        switch (e.Key)
        {
            case Key.Left: _viewModel.NudgeSelectedLayer(-step, 0); break;
            case Key.Right: _viewModel.NudgeSelectedLayer(step, 0); break;
            case Key.Up: _viewModel.NudgeSelectedLayer(0, -step); break;
            case Key.Down: _viewModel.NudgeSelectedLayer(0, step); break;
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.DeleteUnusedImports();
        _viewModel.Dispose();
        base.OnClosed(e);
    }
}
