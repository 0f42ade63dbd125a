using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EventManager = SimOs.Services.EventViewer.EventManager;

namespace SimOs.Views.Controls.Restore;

public partial class RestorePickerView : UserControl
{
    /// <summary>
    /// Loads the XAML; the empty message and list exist only afterwards.
    /// </summary>
    public RestorePickerView()
    {
        InitializeComponent();
    }
}
