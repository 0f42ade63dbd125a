using System.Windows.Input;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

public partial class AboutPage : SimOs.Controls.SimOsPage, INavigableView<AboutViewModel>
{
    public AboutPage(AboutViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }

    public AboutViewModel ViewModel { get; }

    private void OnVersionClicked(object sender, MouseButtonEventArgs e) => ViewModel.RegisterVersionClick(Keyboard.Modifiers);

    private void OnTitleClicked(object sender, MouseButtonEventArgs e) => ViewModel.RegisterManufacturingTap();
}
