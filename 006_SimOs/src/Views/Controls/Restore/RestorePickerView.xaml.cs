/*
 * Code-behind adds nothing beyond loading this control's XAML markup, so the control has no logic
 * of its own here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SimOs.Views.Controls.Restore;

public partial class RestorePickerView : UserControl
{
    public RestorePickerView()
    {
        InitializeComponent();
    }
}
