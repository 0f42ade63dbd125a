using System.Windows;
using System.Windows.Controls;
using SimOs.Services.Library;
using SimOs.ViewModels.Library;
using Wpf.Ui.Controls;

namespace SimOs.Views.Controls.Library;

public partial class LibraryItemsView : UserControl
{
    /// <summary>
    /// Loads the XAML; named parts are null until this call returns.
    /// </summary>
    public LibraryItemsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Dropped files and folders join the import list, the same way picked ones do.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        IReadOnlyList<string> paths = LibraryDrop.SharePaths(e.Data);
        if (paths.Count > 0 && DataContext is LibraryItemsViewModel items)
        {
            items.BeginImport(paths);
            // Handled, so the drop doesn't bubble on to the main window's drop handler, which
            // would import the same files a second time.
            e.Handled = true;
        }
    }
}
