/*
 * Code-behind whose constructor only loads the control's XAML-defined content.
 */
namespace SimOs.Controls;

using System.Windows.Controls;

public partial class SidebarLastInputView : UserControl
{
    public SidebarLastInputView()
    {
        InitializeComponent();
    }
}
