using SimOs.ViewModels.Library;

namespace SimOs.Views.Windows;

/// <summary>The library's items, in a window of their own, for an import started outside the Library page.</summary>
public partial class LibraryImportWindow : Wpf.Ui.Controls.FluentWindow
{
    public LibraryImportWindow(LibraryItemsViewModel items)
    {
        DataContext = items ?? throw new ArgumentNullException(nameof(items));

        InitializeComponent();
    }
}
