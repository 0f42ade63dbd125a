/*
 * Code-behind for the flash effect editor; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SimOs.Views.Controls.LedEffects;

public partial class FlashEffectEditor : UserControl
{
    public FlashEffectEditor()
    {
        InitializeComponent();
    }
}
