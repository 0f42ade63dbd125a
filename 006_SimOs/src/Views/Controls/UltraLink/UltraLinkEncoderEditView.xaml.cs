/*
 * This control's code-behind just loads its XAML markup and adds no further logic here.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace SimOs.Views.Controls.UltraLink;

public partial class UltraLinkEncoderEditView : UserControl
{
    public UltraLinkEncoderEditView()
    {
        InitializeComponent();
    }
}
