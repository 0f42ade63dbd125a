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
}
