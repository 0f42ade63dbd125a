/*
 * Code-behind for a XAML user control whose constructor only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace SimOs.Views.Controls.Device;

public partial class FirmwareWalledGardenOverlay : UserControl
{
    public FirmwareWalledGardenOverlay()
    {
        InitializeComponent();
    }
}
