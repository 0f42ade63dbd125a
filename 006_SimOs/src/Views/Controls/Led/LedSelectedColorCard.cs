using System.Windows.Controls;

namespace SimOs.Views.Controls.Led;

/// <summary>
/// Card beside the colour pickers that holds the selected colour; the LED pages place it by name.
/// </summary>
public class LedSelectedColorCard : UserControl
{
}
