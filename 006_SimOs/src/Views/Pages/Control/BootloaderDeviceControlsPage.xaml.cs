/*
 * Code-behind for a page whose only logic is loading its XAML.
 */
using System.Windows.Controls;

namespace SimOs.Views.Pages.Control;

public partial class BootloaderDeviceControlsPage : Page
{
    public BootloaderDeviceControlsPage()
    {
        InitializeComponent();
    }
}
