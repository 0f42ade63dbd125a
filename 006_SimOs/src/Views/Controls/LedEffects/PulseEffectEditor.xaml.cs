using System.Windows.Controls;

namespace SimOs.Views.Controls.LedEffects;

/// <summary>Base + Peak pickers for the Pulse effect.</summary>
public partial class PulseEffectEditor : UserControl
{
    /// <summary>
    /// Holds only the XAML layout and has no logic of its own.
    /// </summary>
    public PulseEffectEditor() => this.InitializeComponent();
}
