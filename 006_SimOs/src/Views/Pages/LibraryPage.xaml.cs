/*
 * Exposes the injected library view model to the page's XAML bindings.
 */
using System.Windows;
using System.Windows.Controls;
using SimOs.ViewModels.Library;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

public partial class LibraryPage : SimOs.Controls.SimOsPage, INavigableView<LibraryViewModel>
{
    public LibraryPage(LibraryViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        // Bindings built here already find ViewModel, since it and DataContext are set first.
        InitializeComponent();
    }

    public LibraryViewModel ViewModel { get; }
}
