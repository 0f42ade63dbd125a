using System.Windows.Controls;

namespace SimOs.Views.Controls.Led;

/// <summary>
/// The Rules tab of the LED page: one card per rule of the LedRulesWorkspaceViewModel it is given as DataContext.
/// </summary>
public partial class LedRulesWorkspace : UserControl
{
    public LedRulesWorkspace() => InitializeComponent();
}
