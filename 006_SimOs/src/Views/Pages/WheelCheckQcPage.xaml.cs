using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;
using Page = System.Windows.Controls.Page;

namespace SimOs.Views.Pages;

/// <summary>
/// The QC test surface.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public partial class WheelCheckQcPage : Page, INavigableView<WheelCheckQcViewModel>, INavigationAware
{
    /// <summary>
    /// The page is a singleton that persists between visits, so each visit is bracketed by Activate
    /// and Deactivate in the navigation hooks, not by the constructor.
    /// </summary>
    public WheelCheckQcPage(WheelCheckQcViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }

    public WheelCheckQcViewModel ViewModel { get; }

    /// <summary>
    /// Catch keystrokes at the page, not a leaf button, so a key is handled wherever focus
    /// sits inside the page. Text boxes keep their own typing.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase)
            return;
        // Marked handled only when the view model takes the key; other keys keep routing normally.
        e.Handled = ViewModel.HandleKey(e.Key);
    }

    public Task OnNavigatedToAsync()
    {
        ViewModel.Activate();
        Focus(); // hold page-level focus from the start so keystrokes always arrive (see above)
        return Task.CompletedTask;
    }

    public Task OnNavigatedFromAsync()
    {
        ViewModel.Deactivate();
        return Task.CompletedTask;
    }
}
