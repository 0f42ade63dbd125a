using System.Threading.Tasks;
using System.Windows.Input;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages;

[ServiceRegistration(Lifetime.Transient, false, null, null)]
public partial class WheelCheckQcPage : System.Windows.Controls.Page, INavigableView<WheelCheckQcViewModel>, INavigationAware
{
    public WheelCheckQcViewModel ViewModel { get; }

    public WheelCheckQcPage(WheelCheckQcViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync()
    {
        // Focus lets the page-level PreviewKeyDown see keystrokes before any child control has
        // been clicked.
        ViewModel.Activate();
        Focus();
        return Task.CompletedTask;
    }

    public Task OnNavigatedFromAsync()
    {
        // Deactivate pairs with Activate so the test stops handling input while the page is off
        // screen.
        ViewModel.Deactivate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keys go to the test itself unless typed into a text box; keys the view model
    /// handles are marked so they can't activate controls on the scroll page.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Text boxes such as the frame interval box keep their own typing instead of feeding the
        // test.
        if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase)
        {
            return;
        }

        e.Handled = ViewModel.HandleKey(e.Key);
    }
}
