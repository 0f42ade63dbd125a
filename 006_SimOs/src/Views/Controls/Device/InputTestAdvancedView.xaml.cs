/*
 * Code-behind whose constructor only loads the control's XAML markup.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using SimOs.ViewModels;
using Wpf.Ui.Controls;

namespace SimOs.Views.Controls.Device;

public partial class InputTestAdvancedView : UserControl
{
    public InputTestAdvancedView()
    {
        // Named markup elements exist only after this call.
        this.InitializeComponent();
    }
}
