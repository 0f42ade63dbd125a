using System.Windows.Controls;

namespace SimOs.Views.Controls.Device;

/// <summary>
/// A guided wheel check. This view only renders the bound state; it keeps
/// no state of its own and has no event handlers in code-behind.
/// </summary>
public partial class WheelCheckView : UserControl
{
    public WheelCheckView()
    {
        // Loads the XAML tree; all panels come from bindings declared there, so nothing else is
        // set up here.
        InitializeComponent();
    }
}
