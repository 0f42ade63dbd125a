/*
 * Hosts the library view; the page is its own DataContext, so bindings use paths through
 * ViewModel.
 */
using Wpf.Ui.Abstractions.Controls;
using SimOs.Controls;
using SimOs.ViewModels.Library;

namespace SimOs.Views.Pages;

public partial class LibraryPage : SimOsPage, INavigableView<LibraryViewModel>
{
    public LibraryViewModel ViewModel { get; }

    public LibraryPage(LibraryViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
    }
}
