using System.Threading.Tasks;
using Wpf.Ui.Abstractions.Controls;
using SimOs.Controls;
using SimOs.ViewModels;

namespace SimOs.Views.Pages;

/// <summary>
/// SimOS easy diagnostics — a full top-level page. Doors in: ask-first nudges
/// (owner answers → walkthrough), the NotWorking choice (wheel picker → walkthrough),
/// and a troubleshooter request passed on navigation.
/// </summary>
public partial class TroubleshooterPage : SimOsPage, INavigableView<TroubleshooterViewModel>, INavigationParameterAware, INavigationAware
{
    public TroubleshooterViewModel ViewModel { get; }

    public TroubleshooterPage(TroubleshooterViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync()
    {
        return ViewModel.OpenAsync();
    }

    public Task OnNavigatedToAsync(object parameter)
    {
        // An owner question goes straight to Ask and skips OpenAsync; any other parameter,
        // including null or a foreign type, opens with a null request.
        if (parameter is LedOwnerQuestion ask)
        {
            ViewModel.Ask(ask);
            return Task.CompletedTask;
        }
        return ViewModel.OpenAsync(parameter as TroubleshooterRequest);
    }

    public Task OnNavigatedFromAsync()
    {
        // Leave runs on every exit so the next arrival starts from OpenAsync or Ask again.
        ViewModel.Leave();
        return Task.CompletedTask;
    }
}
