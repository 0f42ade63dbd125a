/*
 * Code-behind here only loads the control's XAML; it adds no logic.
 */
using System.Windows.Controls;

namespace SimOs.Views.Controls.Led;

public partial class LedMapReviewControl : UserControl
{
    public LedMapReviewControl()
    {
        InitializeComponent();
    }
}
