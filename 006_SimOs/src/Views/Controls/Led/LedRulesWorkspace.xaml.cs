using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SimOs.ViewModels.Led;

namespace SimOs.Views.Controls.Led;

/// <summary>
/// The Rules tab of the LED page: the sections of the LedRulesWorkspaceViewModel it is given as DataContext,
/// each with its rule cards.
/// </summary>
public partial class LedRulesWorkspace : UserControl
{
    public LedRulesWorkspace() => InitializeComponent();

    private LedRulesWorkspaceViewModel? ViewModel => DataContext as LedRulesWorkspaceViewModel;

    private void OnRuleDuplicateRequested(object sender, RoutedEventArgs e)
    {
        if (e.Source is LedRuleCard { DataContext: LedRuleEditorViewModel editor })
        {
            ViewModel?.DuplicateRule(editor);
            e.Handled = true;
        }
    }

    private void OnRuleDeleteRequested(object sender, RoutedEventArgs e)
    {
        if (e.Source is LedRuleCard { DataContext: LedRuleEditorViewModel editor })
        {
            ViewModel?.DeleteRule(editor);
            e.Handled = true;
        }
    }

    private async void OnManagedOwnerToggleClick(object sender, RoutedEventArgs e)
    {
        // The switch is bound one way: the owner saves the new state and raises IsEnabled, which
        // puts the switch back when the save fails.
        if (sender is ToggleButton { DataContext: UltraLinkLightingManagedOwnerViewModel owner } toggle)
        {
            await owner.SetEnabledAsync(toggle.IsChecked == true);
        }
    }
}
