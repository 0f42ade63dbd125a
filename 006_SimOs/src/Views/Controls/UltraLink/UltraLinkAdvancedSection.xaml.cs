/*
 * Code-behind only loads this section's XAML markup and contributes no logic of its own here.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace SimOs.Views.Controls.UltraLink;

public partial class UltraLinkAdvancedSection : UserControl
{
    public UltraLinkAdvancedSection()
    {
        InitializeComponent();
    }
}
