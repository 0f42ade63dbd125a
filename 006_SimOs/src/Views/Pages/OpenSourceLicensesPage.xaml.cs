/*
 * Binds the licenses view model to the page and forwards each navigation-in to the view model's
 * own OnNavigatedToAsync; navigating away does nothing.
 */
using System.Windows.Controls;
using SimOs.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

public partial class OpenSourceLicensesPage : SimOs.Controls.SimOsPage, INavigableView<OpenSourceLicensesViewModel>, INavigationAware
{
    private readonly INavigationService _navigationService;

    public OpenSourceLicensesViewModel ViewModel { get; }

    public OpenSourceLicensesPage(
        OpenSourceLicensesViewModel viewModel,
        INavigationService navigationService)
    {
        _navigationService = navigationService;

        ViewModel = viewModel;
        // XAML bindings resolve against the page, reaching the view model through ViewModel.
        DataContext = this;

        InitializeComponent();
    }

    public System.Threading.Tasks.Task OnNavigatedToAsync() => ViewModel.OnNavigatedToAsync();

    /// <summary>
    /// A completed task: leaving the page needs no work.
    /// </summary>
    public System.Threading.Tasks.Task OnNavigatedFromAsync() => System.Threading.Tasks.Task.CompletedTask;
}
