/*
 * Code-behind for a panel that passes its editor's edit-start and edit-end events on to the
 * LedSidebarViewModel in its DataContext, so that the view model can open and close an edit
 * session. It also declares a bool ShowsSelectionHeader dependency property, which defaults to
 * false.
 */
using System;
using System.Windows;
using SimOs.ViewModels.Led;

namespace SimOs.Views.Controls.Led;

public partial class LedSidebarSolidsPanel : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty ShowsSelectionHeaderProperty =
        DependencyProperty.Register(nameof(ShowsSelectionHeader), typeof(bool), typeof(LedSidebarSolidsPanel), new PropertyMetadata(false));

    public LedSidebarSolidsPanel()
    {
        InitializeComponent();
    }

    public bool ShowsSelectionHeader
    {
        get => (bool)GetValue(ShowsSelectionHeaderProperty);
        set => SetValue(ShowsSelectionHeaderProperty, value);
    }

    /// <summary>
    /// This is looked up on every access, so when the DataContext is not that view model both
    /// handlers do nothing.
    /// </summary>
    private LedSidebarViewModel? ViewModel => DataContext as LedSidebarViewModel;

    private void OnEditorEditStarted(object sender, EventArgs e)
    {
        ViewModel?.BeginEditSession();
    }

    private void OnEditorEditEnded(object sender, EventArgs e)
    {
        ViewModel?.EndEditSession();
    }
}
