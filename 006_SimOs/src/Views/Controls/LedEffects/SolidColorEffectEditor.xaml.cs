using System.Windows.Controls;

namespace SimOs.Views.Controls.LedEffects;

/// <summary>Colour picker for the SolidColor effect.</summary>
public partial class SolidColorEffectEditor : UserControl
{
    /// <summary>
    /// Holds only the XAML layout and has no logic of its own.
    /// </summary>
    public SolidColorEffectEditor() => this.InitializeComponent();
}
