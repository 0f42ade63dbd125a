using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

public partial class AccountPage : SimOs.Controls.SimOsPage, INavigableView<AccountBackupViewModel>
{
    public AccountPage(AccountBackupViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }

    public AccountBackupViewModel ViewModel { get; }
}
