using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace SimOs.Controls;

/// <summary>
/// Compact serial-number control: one editable field and one explicit Save.
/// The container supplies heading and length guidance when multiple serials
/// appear together.
/// </summary>
public partial class BodySerialCard : UserControl
{
    /// <summary>
    /// Holds no logic of its own; the container supplies heading and length guidance.
    /// </summary>
    public BodySerialCard() => InitializeComponent();
}
